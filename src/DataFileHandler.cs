/*
 * Reads and writes a sectioned binary trace file. The file holds a header with an identifier, a
 * version, a section count and a table of section start offsets, then section descriptions, vendor
 * and file key/value pairs, transitions, chromatogram data, a 32-character MD5 hex checksum and an
 * end-of-file string. Serialization builds each section in its own byte list, records cumulative
 * offsets, rewrites the header's offset table, hashes everything before the checksum, and returns
 * a MemoryStream that the FileStream overload copies out. Deserialization reads the sections in
 * the same fixed order, checks that the stream position matches the recorded offset before each
 * section, verifies the checksum and end marker, and only then attaches the traces. Numbers go
 * through BitConverter, so they are read and written in the machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Threading;
using System.IO;
using System.Security.Cryptography;

namespace Traces
{
    public static class DataFileHandler
    {
        #region Deserialization

        /// <summary>
        /// Reads a file written by SerializeDataAsync from the stream's current position, which
        /// must be the file's first byte because the recorded offsets are absolute. Any format,
        /// border, length or checksum mismatch ends the read with an ArgumentException, so a
        /// DataFile is only returned when every check has passed.
        /// </summary>
        public static async Task<DataFile> DeserializeDataAsync(FileStream fileStream)
        {
            if (fileStream == null) throw new ArgumentException("StorageFile cannot be null", "storageFile");

            try
            {
                var data = new DataFile();
                var md5 = MD5.Create();
                // Index into the offset table. It is incremented before each border check, so
                // locationOfSections[sectionNumber] is always the start of the section about to be
                // read.
                int sectionNumber = 0;

                //identifierString.length + 4 byte version + 4byte
                //sectionsnumber + 8byte * sectionnumber (section border)                                
                if (await CheckFileFormatIdentifier(fileStream) == false) throw new ArgumentException("Error: File format invalid", "FormatIdentifier");
                if (await CheckFileFormatVersion(fileStream) == false) throw new ArgumentException("Error: File format version mismatch", "FileFormatVersion");

                //read Number Of Sections and check
                var numberOfSections = await GetNumberOfSections(fileStream);
                // The count comes straight from the file, so zero or a negative value is rejected
                // before it is used to size the offset table.
                if (numberOfSections <= 0) throw new ArgumentException("Error: Data Missing", "Sections");

                //read Locations of Sections
                var locationOfSections = await GetLocationsOfSections(fileStream, numberOfSections);
                if (locationOfSections.Length == 0) throw new ArgumentException("Error: Data Missing", "Locations of sections");
                // The later steps index up to locationOfSections[7], so the table must have at
                // least as many entries as the current DataFileInfo defines descriptions.
                if (locationOfSections.Length < new DataFileInfo().SectionDesctiption.Count()) throw new ArgumentException("Error: File Broken", "Locations of sections");

                sectionNumber++;
                // Section 0 ends after 16 fixed bytes plus 8 per offset. With 8 sections that is
                // 16 + 64 = 80, so locationOfSections[1] must be 80.
                if (fileStream.Position != locationOfSections[sectionNumber]) throw new ArgumentException("Error: File Broken", "LocationBorder");

                //read Section Descriptions and check
                var sectionDescriptions = await GetSectionDescriptions(fileStream, numberOfSections);
                if (sectionDescriptions.Length == 0) throw new ArgumentException("Error: Data Missing", "Section Descriptions");

                sectionNumber++;
                if (fileStream.Position != locationOfSections[sectionNumber]) throw new ArgumentException("Error: File Broken", "LocationBorder");


                //read Vender Info and check
                var sizeOfSection = locationOfSections[sectionNumber + 1] - locationOfSections[sectionNumber];
                if (sizeOfSection < 0) throw new ArgumentException("Error: Data Missing", "Section Size of VenderInfo");

                var venderInfo = await GetVenderInfo(fileStream, sizeOfSection);
                data.VenderInfo = venderInfo;

                sectionNumber++;
                if (fileStream.Position != locationOfSections[sectionNumber]) throw new ArgumentException("Error: File Broken", "LocationBorder");

                //read file info and check
                sizeOfSection = locationOfSections[sectionNumber + 1] - locationOfSections[sectionNumber];
                if (sizeOfSection < 0) throw new ArgumentException("Error: Data Missing", "Section Size of FileInfo");

                var fileInfo = await GetFileInfo(fileStream, sizeOfSection);
                data.FileInfo = fileInfo;

                sectionNumber++;
                if (fileStream.Position != locationOfSections[sectionNumber]) throw new ArgumentException("Error: File Broken", "LocationBorder");

                //read Transitions and check
                sizeOfSection = locationOfSections[sectionNumber + 1] - locationOfSections[sectionNumber];
                // Unlike the key/value sections, an empty transition section is rejected, because
                // there would be no traces to read.
                if (sizeOfSection <= 0) throw new ArgumentException("Error: Data Missing", "Section Size of Transitions");

                var transitions = await GetTransitions(fileStream, sizeOfSection);
                if (transitions.Length == 0) throw new ArgumentException("Error: Data Missing", "Transitions");

                sectionNumber++;
                if (fileStream.Position != locationOfSections[sectionNumber]) throw new ArgumentException("Error: File Broken", "LocationBorder");

                //read Chromatograms and check
                sizeOfSection = locationOfSections[sectionNumber + 1] - locationOfSections[sectionNumber];
                if (sizeOfSection <= 0) throw new ArgumentException("Error: Data Missing", "Section Size of Chromatograms");

                // GetTraces takes its byte count from its own length header and ignores
                // sizeOfSection. The position check that follows confirms that the bytes it
                // consumed end exactly at the checksum offset.
                var traces = await GetTraces(fileStream, transitions, data);
                if (traces.Length == 0) throw new ArgumentException("Error: Data Missing", "Chromatograms");

                sectionNumber++;
                if (fileStream.Position != locationOfSections[sectionNumber]) throw new ArgumentException("Error: File Broken", "LocationBorder");

                //read checksum and check, finish writing guid
                sizeOfSection = locationOfSections[sectionNumber + 1] - locationOfSections[sectionNumber];
                if (sizeOfSection <= 0) throw new ArgumentException("Error: Data Missing", "Checksum");

                var checksum = await GetChecksum(fileStream);
                if (checksum == null) throw new ArgumentException("Error: File Broken", "ChecksumMissing");

                // The position now sits just after the 32 checksum bytes. The hash covers
                // everything before them, so the buffer is length - 32 bytes read from offset 0.
                var length = fileStream.Position;
                fileStream.Seek(0, SeekOrigin.Begin);
                var buf = new byte[length - 32];
                await fileStream.ReadAsync(buf, 0, buf.Length);
                var hash = md5.ComputeHash(buf);
                // The hash is formatted as lowercase hex without dashes, the same 32-character
                // form the serializer writes, so an ordinal comparison is enough.
                var md5Result = BitConverter.ToString(hash).Replace("-", "").ToLower();

                if (checksum.Equals(md5Result, StringComparison.Ordinal) == false) throw new ArgumentException("Error: File Broken", "Checksum Wrong");
                // The verified checksum doubles as the data file's GUID, so identical file content
                // yields an identical GUID.
                data.GUID = md5Result;
                // The rehash left the position at the start of the checksum. Reading 32 more bytes
                // moves it past the checksum again so the next border check lines up.
                await fileStream.ReadAsync(buf, 0, 32);

                sectionNumber++;
                if (fileStream.Position != locationOfSections[sectionNumber]) throw new ArgumentException("Error: File Broken", "LocationBorder");

                //read EndOfFileString
                sizeOfSection = new DataFileInfo().EndOfFileString.Length;
                if (sizeOfSection <= 0) throw new ArgumentException("Error: Data Missing", "EOF Str.");

                var eof = await GetEndOfFileString(fileStream);
                if (eof == null) throw new ArgumentException("Error: File Broken", "EndOfFileMarkMissing");

                if (eof.Equals(new DataFileInfo().EndOfFileString, StringComparison.Ordinal) == false) throw new ArgumentException("Error: File Broken", "Wrong EOF");

                //deserialization successfull..
                data.SetTraces(traces.ToList());
                return data;
            }
            catch (Exception)
            {
                // Rethrows unchanged, keeping the original stack trace. The same pattern recurs in
                // every helper below.
                throw;
            }

        }

        /// <summary>
        /// Reads exactly as many bytes as the expected end marker contains and decodes them as
        /// UTF-8 for an ordinal comparison by the caller.
        /// </summary>
        private static async Task<string> GetEndOfFileString(Stream fileStream)
        {
            try
            {
                var buf = new byte[new DataFileInfo().EndOfFileString.Length];
                await fileStream.ReadAsync(buf, 0, buf.Length);
                return Encoding.UTF8.GetString(buf, 0, buf.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The checksum is stored as 32 UTF-8 characters of lowercase hex, one byte each, which is
        /// why the length is fixed at 32.
        /// </summary>
        private static async Task<string> GetChecksum(Stream fileStream)
        {
            try
            {
                var buf = new byte[32];
                await fileStream.ReadAsync(buf, 0, buf.Length);
                return Encoding.UTF8.GetString(buf, 0, buf.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The layout is an int count per transition, then for each trace its count of time doubles
        /// followed by the same count of intensity doubles. Trace n is paired with transitions[n],
        /// so both sections must be in the same order.
        /// </summary>
        private static async Task<SingleTrace[]> GetTraces(Stream fileStream, Transition[] transitions, DataFile dataFile)
        {
            try
            {
                var traces = new SingleTrace[transitions.Length];

                var headerbuf = new byte[sizeof(int) * transitions.Length];

                await ReadFileStreamAsync(fileStream, headerbuf);

                var dataNumber = new List<int>();

                for (int n = 0; n < transitions.Length; n++)
                {
                    var count = BitConverter.ToInt32(headerbuf, n * 4);
                    // A negative count would make the offset and total-size arithmetic below
                    // meaningless, so it is rejected as a broken file.
                    if (count < 0) throw new ArgumentException("Error: File Broken", "Length");
                    dataNumber.Add(count);
                }

                var dataOffset = new List<int>();
                dataOffset.Add(0);
                for (int n = 1; n < transitions.Length; n++)
                {
                    // Each trace occupies 2 * 8 * count bytes. For counts 3 and 2 the offsets are
                    // 0 and 48, and the total read below is (3 + 2) * 16 = 80 bytes.
                    dataOffset.Add(dataOffset[n - 1] + 2 * 8 * dataNumber[n - 1]);
                }

                // The sum is taken as long so large counts cannot overflow int before the
                // available-bytes check.
                long totalBytes = dataNumber.Sum(count => (long)count) * sizeof(double) * 2;
                EnsureAvailable(fileStream, totalBytes);
                var bufOfAllChrom = new byte[totalBytes];

                await ReadFileStreamAsync(fileStream, bufOfAllChrom);

                for (int n = 0; n < transitions.Length; n++)
                {
                    var times = new double[dataNumber[n]];
                    var intensities = new double[dataNumber[n]];

                    for (int i = 0; i < dataNumber[n]; i++)
                    {
                        times[i] = BitConverter.ToDouble(bufOfAllChrom, dataOffset[n] + i * 8);
                        // Intensities start right after the trace's times, at dataOffset[n] +
                        // dataNumber[n] * 8. Intensity i therefore sits count doubles after time
                        // i.
                        intensities[i] = BitConverter.ToDouble(bufOfAllChrom, dataOffset[n] + (i + dataNumber[n]) * 8);
                    }

                    var chromatogram = new TraceData(dataNumber[n]);
                    chromatogram.Time = times;
                    chromatogram.OriginalIntensity = intensities;
                    // The same array is given to both intensity properties, so a freshly read
                    // trace starts with its current intensities equal to its originals.
                    chromatogram.Intensity = intensities;
                    traces[n] = new SingleTrace(transitions[n], chromatogram, dataFile);
                }

                return traces;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Each transition record is 25 bytes: one polarity byte followed by Q1, Q3 and CE doubles.
        /// The record count is sizeOfSection / 25 with integer division, so 75 bytes give 3
        /// transitions.
        /// </summary>
        private static async Task<Transition[]> GetTransitions(Stream fileStream, long sizeOfSection)
        {
            try
            {
                EnsureAvailable(fileStream, sizeOfSection);
                long numberOfTransitions = sizeOfSection / (sizeof(double) * 3 + 1);
                var transitions = new Transition[numberOfTransitions];

                var q1 = new byte[sizeof(double)];
                var q3 = new byte[sizeof(double)];
                var ce = new byte[sizeof(double)];

                for (int i = 0; i < numberOfTransitions; i++)
                {
                    // The polarity byte is cast to the enum without range checking, so any byte
                    // value becomes a Polarity.
                    var polarity = (Polarity)fileStream.ReadByte();

                    await ReadFileStreamAsync(fileStream, q1);
                    await ReadFileStreamAsync(fileStream, q3);
                    await ReadFileStreamAsync(fileStream, ce);

                    double dq1 = BitConverter.ToDouble(q1, 0);
                    double dq3 = BitConverter.ToDouble(q3, 0);
                    double dce = BitConverter.ToDouble(ce, 0);

                    // A negative collision energy selects the constructor without a CE value; zero
                    // or above is passed through.
                    if (dce < 0) transitions[i] = new Transition(dq1, dq3, polarity);
                    else transitions[i] = new Transition(dq1, dq3, dce, polarity);
                }
                return transitions;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads length-prefixed UTF-8 key/value pairs until the counted bytes reach sizeOfSection.
        /// A size of 0 yields an empty dictionary. Negative or oversized lengths fail in
        /// EnsureAvailable, and a duplicate key makes Dictionary.Add throw.
        /// </summary>
        private static async Task<Dictionary<string, string>> GetFileInfo(Stream fileStream, long sizeOfSection)
        {
            try
            {
                var fileInfo = new Dictionary<string, string>();
                long bytesread = 0;
                var intBuf = new byte[sizeof(int)];

                // The loop only stops once bytesread is no longer below the section size, so every
                // pair must fit wholly inside the section for the later border check to pass.
                while (bytesread < sizeOfSection)
                {
                    await ReadFileStreamAsync(fileStream, intBuf);
                    bytesread += intBuf.Length;

                    var length = BitConverter.ToInt32(intBuf, 0);
                    EnsureAvailable(fileStream, length);
                    var bufkey = new byte[length];

                    await ReadFileStreamAsync(fileStream, bufkey);
                    bytesread += bufkey.Length;
                    var key = Encoding.UTF8.GetString(bufkey);

                    await ReadFileStreamAsync(fileStream, intBuf);
                    bytesread += intBuf.Length;
                    length = BitConverter.ToInt32(intBuf, 0);
                    EnsureAvailable(fileStream, length);
                    var bufvalue = new byte[length];

                    await ReadFileStreamAsync(fileStream, bufvalue);
                    bytesread += bufvalue.Length;
                    var value = Encoding.UTF8.GetString(bufvalue);

                    fileInfo.Add(key, value);
                }
                return fileInfo;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the same length-prefixed key/value layout and the same rules for empty input, bad
        /// lengths and duplicate keys as GetFileInfo, applied to the vendor section.
        /// </summary>
        private static async Task<Dictionary<String, String>> GetVenderInfo(Stream fileStream, long sizeOfSection)
        {
            try
            {
                var venderInfo = new Dictionary<string, string>();
                long bytesread = 0;
                var intBuf = new byte[sizeof(int)];

                while (bytesread < sizeOfSection)
                {
                    await ReadFileStreamAsync(fileStream, intBuf);
                    bytesread += intBuf.Length;

                    var length = BitConverter.ToInt32(intBuf, 0);
                    EnsureAvailable(fileStream, length);
                    var bufkey = new byte[length];

                    await ReadFileStreamAsync(fileStream, bufkey);
                    bytesread += bufkey.Length;
                    var key = Encoding.UTF8.GetString(bufkey);

                    await ReadFileStreamAsync(fileStream, intBuf);
                    bytesread += intBuf.Length;
                    length = BitConverter.ToInt32(intBuf, 0);
                    EnsureAvailable(fileStream, length);
                    var bufvalue = new byte[length];

                    await ReadFileStreamAsync(fileStream, bufvalue);
                    bytesread += bufvalue.Length;
                    var value = Encoding.UTF8.GetString(bufvalue);

                    venderInfo.Add(key, value);
                }
                return venderInfo;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Each description is an int byte length followed by that many UTF-8 bytes.
        /// numberOfSections descriptions are read, matching the count written in the header.
        /// </summary>
        private static async Task<string[]> GetSectionDescriptions(Stream fileStream, int numberOfSections)
        {
            try
            {
                var descriptions = new string[numberOfSections];

                var sectionDescriptionbuf = new byte[sizeof(int)];

                for (int i = 0; i < numberOfSections; i++)
                {
                    await ReadFileStreamAsync(fileStream, sectionDescriptionbuf);
                    var bufLength = BitConverter.ToInt32(sectionDescriptionbuf, 0);
                    EnsureAvailable(fileStream, bufLength);
                    var bufString = new byte[bufLength];

                    await ReadFileStreamAsync(fileStream, bufString);
                    descriptions[i] = Encoding.UTF8.GetString(bufString);
                }
                return descriptions;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static async Task<long[]> GetLocationsOfSections(Stream fileStream, int numberOfSections)
        {
            try
            {
                // The multiplication is done in long and checked against the remaining stream
                // length before the buffers are allocated.
                EnsureAvailable(fileStream, (long)sizeof(long) * numberOfSections);
                var locations = new long[numberOfSections];
                var locationbuf = new byte[sizeof(long) * numberOfSections];

                await ReadFileStreamAsync(fileStream, locationbuf);
                for (int i = 0; i < locations.Count(); i++)
                {
                    // Offset i is the 8 bytes starting at i * 8 in the table.
                    locations[i] = BitConverter.ToInt64(locationbuf, i * 8);
                }

                return locations;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static async Task<int> GetNumberOfSections(Stream fileStream)
        {
            try
            {
                var intbuffer = new byte[sizeof(int)];
                await ReadFileStreamAsync(fileStream, intbuffer);
                return BitConverter.ToInt32(intbuffer, 0);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The version is compared byte for byte with DataFileInfo.Version, so that value must be
        /// exactly 4 bytes long to ever match.
        /// </summary>
        private static async Task<bool> CheckFileFormatVersion(Stream fileStream)
        {
            try
            {
                var buffer = new byte[4];
                await ReadFileStreamAsync(fileStream, buffer);
                if (buffer.SequenceEqual(new DataFileInfo().Version) == true) return true;
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The first 8 bytes are decoded as UTF-8 and compared ordinally, so IdentifierString must
        /// encode to exactly 8 bytes; the serializer's 16-byte header prefix depends on this too.
        /// </summary>
        private static async Task<bool> CheckFileFormatIdentifier(Stream fileStream)
        {
            try
            {
                var buffer = new byte[8];
                await ReadFileStreamAsync(fileStream, buffer);
                if (Encoding.UTF8.GetString(buffer).Equals(new DataFileInfo().IdentifierString, StringComparison.Ordinal) == true) return true;
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rejects negative counts and counts larger than the bytes left after the current
        /// position, so a corrupt length prefix fails before a buffer of that size is allocated.
        /// </summary>
        private static void EnsureAvailable(Stream fileStream, long count)
        {
            if (count < 0 || count > fileStream.Length - fileStream.Position) throw new ArgumentException("Error: File Broken", "Length");
        }

        /// <summary>
        /// Issues a single ReadAsync for the whole buffer from the current position. When it
        /// returns, the result is true; failures surface as exceptions.
        /// </summary>
        private static async Task<bool> ReadFileStreamAsync(Stream fileStream, byte[] buf)
        {
            try
            {
                await fileStream.ReadAsync(buf, 0, buf.Length);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Builds the whole file in memory and then copies it into fileStream at that stream's
        /// current position. Returns false if the token is already cancelled, if the build is
        /// cancelled (null stream) or if it produced no bytes.
        /// </summary>
        public static async Task<bool> SerializeDataAsync(DataFile dataFile, FileStream fileStream, CancellationToken cToken)
        {
            if (dataFile == null) throw new ArgumentException("DataFile cannot be null", "dataFile");
            if (fileStream == null) throw new ArgumentException("fileStream cannot be null", "fileStream");
            if (cToken.IsCancellationRequested == true) return false;

            try
            {
                // Task.Run unwraps the inner Task<Stream>, so the await yields the MemoryStream
                // itself, which the using block disposes after copying.
                using (Stream memoryStream = await Task.Run(() => { return SerializeDataAsync(dataFile, cToken); }, cToken))
                {
                    if (memoryStream == null || memoryStream.Length == 0) return false;
                    memoryStream.Seek(0, SeekOrigin.Begin);                    
                    // Cancellation is checked once more just before writing, so a cancelled call
                    // leaves fileStream untouched.
                    if (cToken.IsCancellationRequested == true) return false;
                    memoryStream.CopyTo(fileStream);
                    return true;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a MemoryStream positioned at 0 holding the complete file, or null if the token
        /// is cancelled between sections. The caller owns and must dispose the stream.
        /// </summary>
        public static async Task<Stream> SerializeDataAsync(DataFile dataFile, CancellationToken cToken)
        {
            if (dataFile == null) throw new ArgumentException("DataFile cannot be null", "datafile");

            //buffer and size of each section
            var allbuffer = new List<List<byte>>();
            // Holds the start offset of each section. Each entry is added before its section is
            // built, as the running total of all bytes so far. The first entry is the sum of an
            // empty list, which is 0.
            List<Int64> allSize = new List<Int64>();

            //write section borders 
            allSize.Add(allSize.Sum()); //must be done first, sets the new border to the last border!
            allbuffer.Add(new List<byte>());
            CreateSection_0(allbuffer[0]);
            if (cToken.IsCancellationRequested == true) return null;

            // The border is the byte count of every section built so far. If section 0 is 80
            // bytes, this entry is 80.
            allSize.Add(allbuffer.Select(buffer => buffer.Count).Sum()); //must be done first, sets the new border to the last border!
            allbuffer.Add(new List<byte>());
            CreateSection_1(allbuffer.Last());
            if (cToken.IsCancellationRequested == true) return null;

            allSize.Add(allbuffer.Select(buffer => buffer.Count).Sum());
            allbuffer.Add(new List<byte>());
            CreateSection_2(allbuffer.Last(), dataFile);
            if (cToken.IsCancellationRequested == true) return null;

            allSize.Add(allbuffer.Select(buffer => buffer.Count).Sum());//must be done first, sets the new border to the last border!
            allbuffer.Add(new List<byte>());
            CreateSection_3(allbuffer.Last(), dataFile);
            if (cToken.IsCancellationRequested == true) return null;

            allSize.Add(allbuffer.Select(buffer => buffer.Count).Sum());//must be done first, sets the new border to the last border!
            allbuffer.Add(new List<byte>());
            CreateSection_4(allbuffer.Last(), dataFile);
            if (cToken.IsCancellationRequested == true) return null;

            allSize.Add(allbuffer.Select(buffer => buffer.Count).Sum());//must be done first, sets the new border to the last border!
            allbuffer.Add(new List<byte>());
            CreateSection_5(allbuffer.Last(), dataFile);
            if (cToken.IsCancellationRequested == true) return null;

            // This is the start of the checksum, right after the chromatogram section. The
            // deserializer reads the same value as locationOfSections[6].
            allSize.Add(allbuffer.Select(buffer => buffer.Count).Sum());//must be done first, sets the new border to the last border!
            // The checksum is always 32 bytes, so this last entry also marks where the end-of-file
            // string begins. That gives 8 entries in all.
            allSize.Add(allSize.Last() + sizeof(byte) * 32);//sets the border of the checksum to the true end of the file!

            if (cToken.IsCancellationRequested == true) return null;
            // Keeps the identifier (8), version (4) and section count (4) and replaces the zero
            // placeholders with the real offsets. The placeholders numbered
            // SectionDesctiption.Count() entries and the offsets computed above assumed that
            // length, so that count must equal the 8 entries in allSize or every offset is
            // shifted.
            allbuffer[0].RemoveRange(16, allbuffer[0].Count - 16);//keep only the first 16 bytes
            foreach (var size in allSize)
            {
                allbuffer[0].AddRange(BitConverter.GetBytes(size));
            }
            if (cToken.IsCancellationRequested == true) return null;

            //after reset calculate checksum
            //create md5 object
            var md5 = MD5.Create();
            if (cToken.IsCancellationRequested == true) return null;

            //convert the buffer to stream  
            var memoryStream = new MemoryStream();
            foreach (var con in allbuffer)
            {
                var buf = con.ToArray();
                await memoryStream.WriteAsync(buf, 0, buf.Length);
            }

            memoryStream.Seek(0, SeekOrigin.Begin);
            // The hash covers sections 0 to 5 only, everything before the checksum, which is
            // exactly the range the deserializer rehashes.
            var hash = md5.ComputeHash(memoryStream);
            //result to hex
            string[] sa = BitConverter.ToString(hash).Split('-');
            var strBuilder = new StringBuilder();
            foreach (string strb in sa)
            {
                strBuilder.Append(strb);
            }

            //write guid
            hash = Encoding.UTF8.GetBytes(strBuilder.ToString().ToLower());

            ////convert the hex to buffer and write the checksum 
            memoryStream.Seek(0, SeekOrigin.End);
            await memoryStream.WriteAsync(hash, 0, hash.Length);

            //write anything end of data string
            var endOfData = Encoding.UTF8.GetBytes(new DataFileInfo().EndOfFileString);
            await memoryStream.WriteAsync(endOfData, 0, endOfData.Length);

            
            // Rewinds so the caller can copy from the start without seeking.
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }

        /// <summary>
        /// Writes the chromatogram section: first an int count per trace taken from Time.Length,
        /// then for each trace all its times followed by all its intensities. The reader expects
        /// Intensity to have the same length as Time.
        /// </summary>
        private static void CreateSection_5(List<byte> buffer, DataFile dataFile)
        {
            try
            {
                //length of each chromatogram (int)
                foreach (var chromatogram in dataFile.Traces)
                {
                    buffer.AddRange(BitConverter.GetBytes(chromatogram.Time.Length));
                }

                //list of all times followed by all intesities
                foreach (var chromatogram in dataFile.Traces)
                {
                    foreach (var time in chromatogram.Time)
                    {
                        buffer.AddRange(BitConverter.GetBytes(time));
                    }
                    foreach (var intensity in chromatogram.Intensity)
                    {
                        // The current Intensity values are written, not OriginalIntensity; on
                        // reading, both are set from these values.
                        buffer.AddRange(BitConverter.GetBytes(intensity));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes one 25-byte record per trace (polarity byte, then Q1, Q3, CE doubles). It walks
        /// dataFile.Traces in the same order as CreateSection_5, which the reader relies on to pair
        /// transition n with chromatogram n.
        /// </summary>
        private static void CreateSection_4(List<byte> buffer, DataFile dataFile)
        {
            try
            {
                foreach (var chromatogram in dataFile.Traces)
                {
                    var transition = chromatogram.Transition;
                    buffer.Add((byte)transition.Polarity);
                    buffer.AddRange(BitConverter.GetBytes(transition.Q1));
                    buffer.AddRange(BitConverter.GetBytes(transition.Q3));
                    buffer.AddRange(BitConverter.GetBytes(transition.CE));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the file info as int-length-prefixed UTF-8 key and value pairs. A null dictionary
        /// leaves the section empty, which the reader accepts.
        /// </summary>
        private static void CreateSection_3(List<byte> buffer, DataFile dataFile)
        {
            try
            {
                if (dataFile.FileInfo != null)
                {
                    foreach (var Info in dataFile.FileInfo)
                    {
                        var buf = Encoding.UTF8.GetBytes(Info.Key);
                        buffer.AddRange(BitConverter.GetBytes(buf.Length));
                        buffer.AddRange(buf);

                        var buf2 = Encoding.UTF8.GetBytes(Info.Value);
                        buffer.AddRange(BitConverter.GetBytes(buf2.Length));
                        buffer.AddRange(buf2);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the vendor info with the same length-prefixed key/value layout as
        /// CreateSection_3; a null dictionary also produces an empty section.
        /// </summary>
        private static void CreateSection_2(List<byte> buffer, DataFile dataFile)
        {
            try
            {
                if (dataFile.VenderInfo != null)
                {
                    foreach (var Info in dataFile.VenderInfo)
                    {
                        var buf = Encoding.UTF8.GetBytes(Info.Key);
                        buffer.AddRange(BitConverter.GetBytes(buf.Length));
                        buffer.AddRange(buf);

                        var buf2 = Encoding.UTF8.GetBytes(Info.Value);
                        buffer.AddRange(BitConverter.GetBytes(buf2.Length));
                        buffer.AddRange(buf2);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes every section description as an int byte length and its UTF-8 bytes. The reader
        /// reads as many descriptions as the section count stored in section 0.
        /// </summary>
        private static void CreateSection_1(List<byte> buffer)
        {
            var fileInfo = new DataFileInfo();
            try
            {
                //section descriptions, so long, depending on the text per descriptions
                foreach (var desc in fileInfo.SectionDesctiption)
                {
                    var bufdesc = Encoding.UTF8.GetBytes(desc);
                    buffer.AddRange(BitConverter.GetBytes(bufdesc.Length));
                    buffer.AddRange(bufdesc);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the header: identifier, version, section count, and one zero 8-byte placeholder
        /// per description. SerializeDataAsync later cuts it back to 16 bytes and appends the real
        /// offsets.
        /// </summary>
        private static void CreateSection_0(List<byte> buffer)
        {
            var fileInfo = new DataFileInfo();
            try
            {
                //fileinfo
                buffer.AddRange(Encoding.UTF8.GetBytes(fileInfo.IdentifierString));
                buffer.AddRange(fileInfo.Version);
                buffer.AddRange(BitConverter.GetBytes(fileInfo.SectionDesctiption.Count()));
                // A new Int64 array is all zeros, so this reserves 8 bytes per section. That keeps
                // section 0's length, and with it every computed offset, equal to its final size.
                foreach (var loc in new Int64[fileInfo.SectionDesctiption.Count()])
                {
                    buffer.AddRange(BitConverter.GetBytes(loc));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

    }
}
