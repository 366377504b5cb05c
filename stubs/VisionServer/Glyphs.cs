// Stands in for the text recognition model of the cloud computer-vision API: a 5 x 7 dot-matrix
// font of capital letters and digits, the recognizer that reads text drawn in it (at any whole
// scale, dark on a light background) and the renderer that draws such text into an image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace VisionApi
{
	public static class Glyphs
	{
		static readonly Dictionary<char, string[]> font = new Dictionary<char, string[]>
		{
			{ 'A', new[] { ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" } },
			{ 'B', new[] { "####.", "#...#", "#...#", "####.", "#...#", "#...#", "####." } },
			{ 'C', new[] { ".###.", "#...#", "#....", "#....", "#....", "#...#", ".###." } },
			{ 'D', new[] { "####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####." } },
			{ 'E', new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#####" } },
			{ 'F', new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#...." } },
			{ 'G', new[] { ".###.", "#...#", "#....", "#.###", "#...#", "#...#", ".####" } },
			{ 'H', new[] { "#...#", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" } },
			{ 'I', new[] { ".###.", "..#..", "..#..", "..#..", "..#..", "..#..", ".###." } },
			{ 'J', new[] { "..###", "...#.", "...#.", "...#.", "...#.", "#..#.", ".##.." } },
			{ 'K', new[] { "#...#", "#..#.", "#.#..", "##...", "#.#..", "#..#.", "#...#" } },
			{ 'L', new[] { "#....", "#....", "#....", "#....", "#....", "#....", "#####" } },
			{ 'M', new[] { "#...#", "##.##", "#.#.#", "#.#.#", "#...#", "#...#", "#...#" } },
			{ 'N', new[] { "#...#", "#...#", "##..#", "#.#.#", "#..##", "#...#", "#...#" } },
			{ 'O', new[] { ".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." } },
			{ 'P', new[] { "####.", "#...#", "#...#", "####.", "#....", "#....", "#...." } },
			{ 'Q', new[] { ".###.", "#...#", "#...#", "#...#", "#.#.#", "#..#.", ".##.#" } },
			{ 'R', new[] { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" } },
			{ 'S', new[] { ".####", "#....", "#....", ".###.", "....#", "....#", "####." } },
			{ 'T', new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." } },
			{ 'U', new[] { "#...#", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." } },
			{ 'V', new[] { "#...#", "#...#", "#...#", "#...#", "#...#", ".#.#.", "..#.." } },
			{ 'W', new[] { "#...#", "#...#", "#...#", "#.#.#", "#.#.#", "#.#.#", ".#.#." } },
			{ 'X', new[] { "#...#", "#...#", ".#.#.", "..#..", ".#.#.", "#...#", "#...#" } },
			{ 'Y', new[] { "#...#", "#...#", ".#.#.", "..#..", "..#..", "..#..", "..#.." } },
			{ 'Z', new[] { "#####", "....#", "...#.", "..#..", ".#...", "#....", "#####" } },
			{ '0', new[] { ".###.", "#...#", "#..##", "#.#.#", "##..#", "#...#", ".###." } },
			{ '1', new[] { "..#..", ".##..", "..#..", "..#..", "..#..", "..#..", ".###." } },
			{ '2', new[] { ".###.", "#...#", "....#", "...#.", "..#..", ".#...", "#####" } },
			{ '3', new[] { "####.", "....#", "....#", ".###.", "....#", "....#", "####." } },
			{ '4', new[] { "...#.", "..##.", ".#.#.", "#..#.", "#####", "...#.", "...#." } },
			{ '5', new[] { "#####", "#....", "####.", "....#", "....#", "#...#", ".###." } },
			{ '6', new[] { "..##.", ".#...", "#....", "####.", "#...#", "#...#", ".###." } },
			{ '7', new[] { "#####", "....#", "...#.", "..#..", ".#...", ".#...", ".#..." } },
			{ '8', new[] { ".###.", "#...#", "#...#", ".###.", "#...#", "#...#", ".###." } },
			{ '9', new[] { ".###.", "#...#", "#...#", ".####", "....#", "...#.", ".##.." } },
		};

		// Each glyph with its blank side columns cut off, as the recognizer sees it.
		static readonly Dictionary<string, char> trimmed = font.ToDictionary(g => Trim(g.Value), g => g.Key);

		/// <summary>A recognized word and its bounding box (x, y, width, height).</summary>
		public class Word
		{
			public string Text;
			public Rectangle Box;
		}

		/// <summary>Draws lines of text in the font, SCALE pixels per dot, with a margin around it.</summary>
		public static Bitmap Render(string text, int scale, Color ink, Color background)
		{
			var lines = text.ToUpperInvariant().Split('\n');
			var columns = lines.Max(l => l.Length) * 6 + 4;
			var rows = lines.Length * 9 + 3;
			var image = new Bitmap(columns * scale, rows * scale);
			using (var graphics = Graphics.FromImage(image))
			using (var brush = new SolidBrush(ink))
			{
				graphics.Clear(background);
				for (var l = 0; l < lines.Length; l++)
					for (var c = 0; c < lines[l].Length; c++)
					{
						string[] glyph;
						if (!font.TryGetValue(lines[l][c], out glyph))
							continue;
						for (var y = 0; y < 7; y++)
							for (var x = 0; x < 5; x++)
								if (glyph[y][x] == '#')
									graphics.FillRectangle(brush, (2 + c * 6 + x) * scale, (2 + l * 9 + y) * scale, scale, scale);
					}
			}
			return image;
		}

		/// <summary>Reads the lines of words drawn in the font; ink is what is darker than mid grey.</summary>
		public static List<List<Word>> Read(Color[,] pixels)
		{
			int width = pixels.GetLength(0), height = pixels.GetLength(1);
			Func<int, int, bool> ink = (x, y) => pixels[x, y].GetBrightness() < 0.5f;
			var result = new List<List<Word>>();
			var y0 = 0;
			while (y0 < height)
			{
				// A line is a run of rows with ink; its height gives the scale of the dots.
				while (y0 < height && !Enumerable.Range(0, width).Any(x => ink(x, y0)))
					y0++;
				var y1 = y0;
				while (y1 < height && Enumerable.Range(0, width).Any(x => ink(x, y1)))
					y1++;
				if (y0 >= height)
					break;
				var scale = (y1 - y0) / 7;
				if (scale > 0 && (y1 - y0) % 7 == 0)
				{
					var words = ReadLine(ink, width, y0, scale);
					if (words.Count > 0)
						result.Add(words);
				}
				y0 = y1;
			}
			return result;
		}

		static List<Word> ReadLine(Func<int, int, bool> ink, int width, int top, int scale)
		{
			var words = new List<Word>();
			Word word = null;
			int x = 0, lastEnd = -width;
			while (x < width)
			{
				var column = x;
				if (!Enumerable.Range(top, 7 * scale).Any(y => ink(column, y)))
				{
					x++;
					continue;
				}
				var start = x;
				while (x < width && Enumerable.Range(top, 7 * scale).Any(y => ink(x, y)))
					x++;
				// Sample the middle of each dot of the glyph's cells.
				var cells = (x - start) / scale;
				var rows = Enumerable.Range(0, 7).Select(r => new string(Enumerable.Range(0, cells)
					.Select(c => ink(start + c * scale + scale / 2, top + r * scale + scale / 2) ? '#' : '.').ToArray())).ToArray();
				char letter;
				if (!trimmed.TryGetValue(string.Join("|", rows), out letter))
					letter = '?';
				// A gap as wide as a blank glyph cell or more separates words.
				if (word == null || start - lastEnd >= 5 * scale)
				{
					word = new Word { Text = "", Box = new Rectangle(start, top, 0, 7 * scale) };
					words.Add(word);
				}
				word.Text += letter;
				word.Box.Width = x - word.Box.X;
				lastEnd = x;
			}
			return words;
		}

		static string Trim(string[] glyph)
		{
			var used = Enumerable.Range(0, 5).Where(c => glyph.Any(r => r[c] == '#')).ToList();
			return string.Join("|", glyph.Select(r => r.Substring(used.First(), used.Last() - used.First() + 1)));
		}
	}
}
