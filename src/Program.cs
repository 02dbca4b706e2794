/*
 * Reads province definitions from a semicolon-separated CSV and scans provinces.bmp pixel by
 * pixel, grouping pixel coordinates by color. Definitions whose color appears nowhere in the
 * bitmap count as unplaced, and their IDs go to unused.txt, with consecutive IDs merged into
 * ranges. Each bitmap color is then matched against the definitions: colors with no definition are
 * reported as stray pixels, and defined provinces with fewer than 30 pixels go to small.txt with
 * their coordinates. The CSV load and the full pixel scan must both finish before either report is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using NetTopologySuite.Geometries;

namespace Map_Color_Tool
{
    class Program
    {
        /// <summary>
        /// One CSV row, mapped by column position rather than by header name.
        /// </summary>
        public class Definition
        {
            [Index(0)]
            public int ProvinceID { get; set; }

            [Index(1)]
            public int Red { get; set; }

            [Index(2)]
            public int Green { get; set; }

            [Index(3)]
            public int Blue { get; set; }

            [Index(4)]
            public string Name { get; set; }

            [Index(5)]
            public string X { get; set; }
        }
        public class Province
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public Color Color { get; set; }
            /// <summary>
            /// Set only after the pixel scan, and true when the province's color occurs at least
            /// once in the bitmap.
            /// </summary>
            public bool Placed { get; set; }
            public override string ToString()
            {
                return Name + " (" + Color.ToString() + ")";
            }
        }

        static unsafe void Main(string[] args)
        {
            // Resolved from the working directory, so the map folder is two levels above wherever
            // the program is run.
            var mapPath = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "../../map"));
            var definitionsPath = Path.Combine(mapPath, "definition.csv");
            var provincesPath = Path.Combine(mapPath, "provinces.bmp");
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Encoding = Encoding.ASCII,
                Delimiter = ";",
            };

            List<Province> definitions = new List<Province>();
            using (var reader = new StreamReader(definitionsPath))
            using (var csv = new CsvReader(reader, config))
            {
                foreach(var record in csv.GetRecords<Definition>())
                {
                    definitions.Add(new Province
                    {
                        ID = record.ProvinceID,
                        Name = record.Name,
                        Color = Color.FromArgb(record.Red, record.Green, record.Blue)
                });
                }
            }

            HashSet<Color> colors = new HashSet<Color>();
            Dictionary<Color, List<Coordinate>> points = new Dictionary<Color, List<Coordinate>>();

            var provinceMap = new Bitmap(provincesPath);
            var bits = provinceMap.LockBits(new Rectangle(0, 0, provinceMap.Width, provinceMap.Height), ImageLockMode.ReadOnly, provinceMap.PixelFormat);
            for (var y = 0; y < bits.Height; ++y)
            {
                // Each row starts at Scan0 plus y strides, because a stride can include padding
                // beyond Width times 3 bytes.
                byte* row = (byte*)bits.Scan0 + (y * bits.Stride);
                for (var x = 0; x < bits.Width; ++x)
                {
                    // Pixels are read as three bytes in blue, green, red order, the 24-bit layout.
                    byte r = row[2];
                    byte g = row[1];
                    byte b = row[0];
                    var color = Color.FromArgb(r, g, b);
                    colors.Add(color);
                    if (!points.ContainsKey(color))
                        points.Add(color, new List<Coordinate>());
                    points[color].Add(new Coordinate(x, y));
                    row += 3;
                }
            }

            provinceMap.UnlockBits(bits);

            // The set lookup makes each placement check a hash lookup instead of a rescan of the
            // pixels.
            definitions.ForEach(province => province.Placed = colors.Contains(province.Color));

            // Show unused provinces
            using (var writer = new StreamWriter(Path.Combine(mapPath, "unused.txt")))
            {
                Province last = null;
                int first_id = -1;
                int count = 0;
                // Ranges only merge when definitions are listed in ascending ID order. For
                // example, unplaced IDs 4, 5, 6, 9: at 9, 4 + 3 is not 9, so "4 => 6 (3)" is
                // written, and 9 starts a new run.
                foreach (var prov in definitions.Where(p => p.Placed == false))
                {
                    if (first_id == -1)
                    {
                        count = 0;
                        first_id = prov.ID;
                    }
                    else if (first_id + count != prov.ID)
                    {
                        // A run of one is written as its bare ID.
                        if (count > 1)
                        {
                            writer.WriteLine($"{first_id} => {last.ID} ({count})");
                        }
                        else
                        {
                            writer.WriteLine($"{last.ID}");
                        }

                        count = 0;
                        first_id = prov.ID;
                    }
                    last = prov;
                    count++;
                 }
                 // The last run is flushed here; last is still null when every province is placed,
                 // and then nothing is written.
                 if (count > 1)
                 {
                    writer.WriteLine($"{first_id} => {last.ID} ({count})");
                 }
                 else if (last != null)
                 {
                    writer.WriteLine($"{last.ID}");
                 }
            }

            using (var writer = new StreamWriter(Path.Combine(mapPath, "small.txt")))
            {
                // Find provinces w/ fewer than 30px
                foreach (var kv in points)
                {
                    var pts = kv.Value.ToArray();
                    // A linear search per color; with duplicate colors in the CSV, only the first
                    // matching definition is used.
                    var prov = definitions.Find(p => p.Color == kv.Key);
                    if (prov == null)
                    {
                        writer.WriteLine($"Stray pixels! Color: {kv.Key.R}:{kv.Key.G}:{kv.Key.B}");
                    }
                    else
                    {
                        // Only defined provinces are filtered by size; stray colors are listed
                        // whatever their pixel count.
                        if (pts.Length >= 30) continue;
                        writer.WriteLine($"Province: {prov.Name} Color: {prov.Color.R}:{prov.Color.G}:{prov.Color.B}");
                    }
                    writer.Write($"({pts.Length})");
                    foreach (var pt in pts)
                        writer.Write($" {pt}");
                    // A blank line separates each entry's coordinate list from the next entry.
                    writer.Write("\n\n");
                }
            }
        }
    }
}
