/*
 * Stand-in for the outside plot programs: the well schematic program (SchematicCmd.exe) and,
 * through cfw32cmd.bat and ProfWellfileSync.bat, the compass and wall plot programs. It reads its
 * arguments in the form each generator writes them, draws them (ids, date, units, template) into
 * a PNG at the path given as PNG= or output=, and records the call in plot-calls.log in the
 * install folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PlotCmd
{
    static class Program
    {
        static int Main(string[] args)
        {
            string kind = args.Length > 0 && (args[0] == "compass" || args[0] == "wall") ? args[0] : "schematic";
            string text = string.Join(" ", args.Skip(kind == "schematic" ? 0 : 1));
            Match output = Regex.Match(text, "(?:PNG|output)=([^,;\"]+)");
            if (!output.Success)
            {
                Console.Error.WriteLine("no output file in: " + text);
                return 1;
            }
            string[] lines = new[] { kind + " plot" }.Concat(Regex.Split(text, "[,;]| /").Where(part => part.Trim().Length > 0)).ToArray();
            using (Bitmap bitmap = new Bitmap(480, 40 + 16 * lines.Length))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 9))
            {
                graphics.Clear(Color.White);
                graphics.DrawRectangle(Pens.DarkBlue, 2, 2, bitmap.Width - 5, bitmap.Height - 5);
                for (int i = 0; i < lines.Length; i++)
                    graphics.DrawString(lines[i].Trim(), font, Brushes.Black, 10, 10 + 16 * i);
                bitmap.Save(output.Groups[1].Value.Trim(), ImageFormat.Png);
            }
            string program = typeof(Program).Assembly.Location.Replace('\\', '/');
            string installFolder = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(program)));
            File.AppendAllText(Path.Combine(installFolder, "plot-calls.log"), kind + " " + text + Environment.NewLine);
            return 0;
        }
    }
}
