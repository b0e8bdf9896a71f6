/*
 * Builds tab-separated text from a header map and a list of row maps. The header's values give the
 * column titles, and its keys name the field looked up in each row. SetHeader and SetData only
 * store references, so the text is produced fresh on each ToString call and reflects the
 * collections at that moment. The result is null until both have been set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Traces.Text
{
    public class TsvBuilder
    {
        IDictionary<string, string> header;
        IList<IDictionary<string, string>> data;
        public void SetHeader(IDictionary<string, string> header)
        {
            this.header = header;
        }

        public void SetData(IList<IDictionary<string, string>> data)
        {
            this.data = data;
        }

        private string resultString
        {
            get{
                if (header == null || data == null) return null;

                StringBuilder sb = new StringBuilder();
                bool headerStarted = false;
                foreach(var item in header)
                {
                    if(headerStarted) sb.Append("\t");
                    sb.Append( item.Value);
                    headerStarted = true;
                }
                sb.Append("\n");

                foreach(var content in data)
                {
                    bool rowStarted = false;
                    // Each row is walked in the header's enumeration order, so every cell lands
                    // under the title written for the same key.
                    foreach(var item in header)
                    {
                        if (rowStarted) sb.Append("\t");
                        // A key missing from a row writes an empty cell, so the columns stay in
                        // place.
                        if (content.ContainsKey(item.Key))
                        {
                            sb.Append(content[item.Key]);
                        }
                        rowStarted = true;
                    }
                    sb.Append("\n");
                }
                return sb.ToString(); 
            }
        }
        public override string ToString()
        {
            return resultString;
        }
    }
}
