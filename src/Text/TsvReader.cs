/*
 * Parses tab-separated text either into rows keyed by header titles or into plain string grids.
 * ReadTsv takes the first non-empty line as the header, validates it with GetHeader, and maps each
 * later line through GetContent. ReadTsv2 reshapes that result into header, row and column lists.
 * ReadTsv3 skips validation and just splits every line, header included. Lines are split on both
 * CR and LF with empty entries dropped, so CRLF endings and blank lines disappear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces.Text
{
    public class TsvReader
    {
        public List<Dictionary<string, string>> ReadTsv(string inputString)
        {
            // Because blank lines are dropped, lines[0] is the first line with content; input with
            // no content leaves the list empty, and lines[0] then throws.
            var lines = inputString.Split(new char[]{'\n','\r'},StringSplitOptions.RemoveEmptyEntries).ToList();

            var headerString = lines[0];
            lines.RemoveAt(0);
            var header = GetHeader(headerString);
            if (header == null) return null;

            var content = GetContent(header, lines);
            return content;
        }

        public Tuple<List<string> , List<List<string>> , List<List<string>>> ReadTsv2(string inputString)
        {
            var content = ReadTsv(inputString);
            if (content == null || content.Count == 0) return null;
            // Titles come from the first row's keys, and each row's Values are taken in that row's
            // own order. Columns are gathered by key, so they follow the title order.
            var headerResult = content[0].Keys.ToList();
            var itemResult = content.Select(x => x.Values.ToList()).ToList();

            List<List<string>> columns = new List<List<string>>();

            foreach (var header in headerResult)
            {
                var v = new List<string>();
                foreach (var c in content)
                {
                    v.Add(c[header]);
                }
                columns.Add(v);
            }

            return new Tuple<List<string>,List<List<string>>,List<List<string>>>(headerResult,itemResult,columns);
        }

        public List<List<string>> ReadTsv3(string inputString)
        {
            var rows = inputString.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            List<List<string>> result = new List<List<string>>();
            foreach (var row in rows)
            {
                var columns = row.Split(new char[] { '\t' }).ToList();
                List<string> r = new List<string>();

                foreach (var c in columns)
                {
                    r.Add(c);
                }
                result.Add(r);
            }
            return result;
        }

        private List<string> GetHeader(string headerString)
        {
            var header = headerString.Split(new char[] { '\t' }).ToList();
            // Trailing empty cells, from tabs at the end of the header line, are stripped before
            // the checks. A header made only of tabs empties the list, and Last() then throws.
            while (header.Last() == string.Empty)
            {
                header.RemoveAt(header.Count - 1);
            }

            // check if the other item is empty (error)
            if (header.FindIndex(x => x == (string.Empty)) < 0)
            {
                // check if elements are uniqwue
                List<string> headerunique = new List<string>();
                // Any title seen twice makes the whole header invalid, which ReadTsv reports as
                // null.
                foreach (var item in header)
                {
                    var index = headerunique.FindIndex(x => x == item);
                    if (index < 0)
                    {
                        headerunique.Add(item);
                    }
                    else
                    {
                        // error somewhere
                        return null;
                    }
                }
            }
            else
            {   // header was empty
                return null;
            }
            return header;
        }

        private List<Dictionary<string, string>> GetContent(IList<string> header, IList<string> lines)
        {
            if (lines == null) return null;

            var result = new List<Dictionary<string, string>>();

            foreach (var line in lines)
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                var items = line.Split(new char[] { '\t' }).ToList();

                // A line with fewer cells than titles rejects the whole input with null, while
                // extra cells are ignored. An empty cell still counts, so "a\t\tb" gives three
                // cells.
                if (items.Count < header.Count) return null;
                for (int i = 0; i < header.Count; i++)
                {
                    dict.Add(header[i], items[i]);
                }

                result.Add(dict);
            }

            return result;
        }

        /// <summary>
        /// Returns false when any cell is empty, including a trailing one, by comparing the split
        /// with and without empty entries.
        /// </summary>
        private bool CheckHeader(string header)
        {
            var cells = header.Split(new char[] { '\t' });
            var nonEmptyCells = header.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (cells.Length != nonEmptyCells.Length) return false;
            return true;
        }
    }
}
