// Stand-in for LumenWorks.Framework.IO.Csv.CsvReader, which no package registry here serves. It has
// only the members TorveLix calls and hands the parsing on to Microsoft.VisualBasic's TextFieldParser.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly TextFieldParser _parser;
        private readonly Dictionary<string, int> _headers = new Dictionary<string, int>();
        private string[] _record;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            _parser = new TextFieldParser(reader);
            _parser.SetDelimiters(",");
            _parser.HasFieldsEnclosedInQuotes = true;
            if (hasHeaders && !_parser.EndOfData)
            {
                string[] names = _parser.ReadFields();
                for (int i = 0; i < names.Length; i++)
                {
                    _headers[names[i]] = i;
                }
            }
        }

        public bool ReadNextRecord()
        {
            if (_parser.EndOfData)
            {
                return false;
            }
            _record = _parser.ReadFields();
            return true;
        }

        public string this[string field]
        {
            get
            {
                int index;
                if (!_headers.TryGetValue(field, out index))
                {
                    throw new ArgumentException("'" + field + "' field header not found.", "field");
                }
                // This stub throws InvalidDataException only when the missing field is read;
                // LumenWorks, by default, throws MissingFieldCsvException while it reads the short
                // record.
                if (index >= _record.Length)
                {
                    throw new InvalidDataException("The record has no '" + field + "' field.");
                }
                return _record[index];
            }
        }

        public void Dispose()
        {
            _parser.Dispose();
        }
    }
}
