/*
 * Loads, edits and saves a binary string table in which each entry has a numeric id, an ASCII name
 * and a UTF-16 value. open_file either parses an existing file or writes a fresh empty one. The
 * entries are then kept in an in-memory array, which add_string, edit_string and remove_string
 * replace or change by id. Reading walks one stream position through a 13-byte header, then all
 * value records, then all name records, and joins each name to its entry by id. write_file
 * truncates the stream and writes the same three sections back in that order from the array.
 */
using System;
using System.Text;
using System.IO;

namespace StfEdit
{
    public class clsStfFile
    {
        string m_stf_filename;

        FileStream m_fs;
        BinaryReader m_br;
        BinaryWriter m_bw;

        uint m_header;
        byte m_byteflag;	// 0001
        /// <summary>
        /// Starts at 1 for a new file and rises by one on each add_string; remove_string leaves it
        /// unchanged.
        /// </summary>
        uint m_nextindex;
        /// <summary>
        /// Number of valid entries in m_strings; every loop and every array resize rely on the two
        /// agreeing.
        /// </summary>
        uint m_totalstrings;

        struct string_struct
        {
            public uint string_id;
            public string string_name;
            public string string_value;
        };
        /// <summary>
        /// Entries in the order of the value section; names sit in a separate file section and are
        /// filled in by id after the values are read.
        /// </summary>
        string_struct[] m_strings;

        Encoding ascii;
        Encoding unicode;

        public clsStfFile()
        {
            ascii = Encoding.ASCII;
            unicode = Encoding.Unicode;
        }

        /// <summary>
        /// Linear search that returns the position of the first entry with that id, so with
        /// duplicate ids the lowest index wins; UInt32.MaxValue means no match.
        /// </summary>
        uint get_array_index(uint string_id)
        {
            for (uint i = 0; i < m_totalstrings; i++)
            {
                if (m_strings[i].string_id == string_id)
                    return i;
            }

            return UInt32.MaxValue;
        }

        public void open_file(string stf_filename)
        {
            if (m_fs != null)
                m_fs.Close();

            // Checked before opening because FileMode.OpenOrCreate creates a missing file, which
            // would then always appear to exist.
            bool fileExists = File.Exists(stf_filename);

            m_fs = new FileStream(stf_filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            m_br = new BinaryReader(m_fs);
            m_bw = new BinaryWriter(m_fs);

            if (fileExists)
            {
                read_header();
                read_data();
                read_names();
            }
            else
            {
                // A new file gets a default header and no entries, and is written at once so that
                // the created file holds a 13-byte header (4+1+4+4) rather than nothing.
                m_header = 0xABCD;
                m_byteflag = 1;
                m_nextindex = 1;
                m_totalstrings = 0;
                m_strings = new string_struct[0];   //nothing, no strings      
                write_file();
            }

            m_stf_filename = stf_filename;
        }
        
        /// <summary>
        /// Clears the in-memory table and header, then closes the stream; m_fs and the filename are
        /// kept.
        /// </summary>
        public void close_file()
        {
            if (m_fs != null)
            {
                m_strings = null;
                m_header = 0;
                m_byteflag = 0;
                m_nextindex = 0;
                m_totalstrings = 0;

                m_fs.Close();
            }
        }

        /// <summary>
        /// Fields are read in file order, so the data section starts at offset 13.
        /// </summary>
        void read_header()
        {
            m_fs.Seek(0, SeekOrigin.Begin);         //move stream to beginning
            m_header = m_br.ReadUInt32();           //0x0
            m_byteflag = m_br.ReadByte();           //0x4 
            m_nextindex = m_br.ReadUInt32();        //0x5
            m_totalstrings = m_br.ReadUInt32();     //0x9
        }

        /// <summary>
        /// Relies on read_header having left the stream at offset 13; each record holds an id, a
        /// skipped word and a length counted in characters.
        /// </summary>
        void read_data()
        {
            m_strings = new string_struct[m_totalstrings];
            for (int i = 0; i < m_totalstrings; i++)
            {
                uint string_id = m_br.ReadUInt32();
                // Read only to step past it; write_data always writes UInt32.MaxValue here, so any
                // other value read in is lost on save.
                uint unknown = m_br.ReadUInt32();
                uint length = m_br.ReadUInt32();

                // For example, a length of 3 reads 6 bytes, giving a three-character value.
                byte[] tmp_buffer = m_br.ReadBytes((int)length * 2);       //2 bytes per char
                // Values are read as two-byte (UTF-16) characters and kept as they are.
                m_strings[i].string_id = string_id;
                m_strings[i].string_value = unicode.GetString(tmp_buffer);
            }
        }

        /// <summary>
        /// Must run after read_data, because the stream is then at the name section and because
        /// each name goes into the entry that read_data created with the same id.
        /// </summary>
        void read_names()
        {
            for (uint i = 0; i < m_totalstrings; i++)
            {
                uint string_id = m_br.ReadUInt32();
                uint length = m_br.ReadUInt32();

                // Here the length is a byte count, one byte per ASCII character.
                string ascii_text = ascii.GetString(m_br.ReadBytes((int)length));
                uint array_index = get_array_index(string_id);
                m_strings[array_index].string_name = ascii_text;
            }
        }

        void write_header()
        {
            m_fs.Seek(0, SeekOrigin.Begin);		//move stream position to beginning
            // Truncating first means a shorter table leaves no stale bytes from an earlier, longer
            // file.
            m_fs.SetLength(0);			        //empty file

            m_bw.Write(m_header);
            m_bw.Write(m_byteflag);
            m_bw.Write(m_nextindex);
            m_bw.Write(m_totalstrings);
        }

        void write_data()
        {
            for (int i = 0; i < m_totalstrings; i++)
            {
                m_bw.Write(m_strings[i].string_id);
                m_bw.Write(UInt32.MaxValue);
                // string.Length counts UTF-16 code units and Encoding.Unicode writes two bytes per
                // unit, matching the length*2 read in read_data; "Hi" writes 2, then 4 bytes.
                m_bw.Write((uint)m_strings[i].string_value.Length);

                byte[] unicode_array = unicode.GetBytes(m_strings[i].string_value);
                m_bw.Write(unicode_array);
            }
        }

        void write_names()
        {
            for (int i = 0; i < m_totalstrings; i++)
            {
                m_bw.Write(m_strings[i].string_id);
                // ASCII encoding yields one byte per character, replacing non-ASCII characters, so
                // the count written equals the bytes that follow.
                m_bw.Write((uint)m_strings[i].string_name.Length);
                byte[] ascii_array = ascii.GetBytes(m_strings[i].string_name);
                m_bw.Write(ascii_array);
            }
        }

        /// <summary>
        /// Reopens on the new path and saves there; later saves without a path go to this file, and
        /// the write truncates any content it already had.
        /// </summary>
        public void write_file(string stf_filename)
        {
            m_fs.Close();   //ensure it's writing to a new file

            m_fs = new FileStream(stf_filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            m_br = new BinaryReader(m_fs);
            m_bw = new BinaryWriter(m_fs);

            m_stf_filename = stf_filename;
            write_file();
        }

        public void write_file()
        {
            write_header();
            write_data();
            write_names();
        }

        public string get_filename()
        {
            return m_stf_filename;
        }

        /// <summary>
        /// Appends by copying into an array one larger; the new id is not checked against existing
        /// ones.
        /// </summary>
        public void add_string(uint string_id, string string_name, string string_value)
        {
            string_struct[] tmp_strings = new string_struct[m_totalstrings+1];
            Array.Copy(m_strings, 0, tmp_strings, 0, m_totalstrings);

            tmp_strings[m_totalstrings].string_id = string_id;
            tmp_strings[m_totalstrings].string_name = string_name;
            tmp_strings[m_totalstrings].string_value = string_value;
            m_totalstrings++;
            m_nextindex++;
            m_strings = tmp_strings;
        }

        /// <summary>
        /// Changes the first entry holding string_id, which may also be given a new id.
        /// </summary>
        public void edit_string(uint string_id, uint new_string_id, string new_string_name, string new_string_value)
        {
            uint array_index = get_array_index(string_id);
            m_strings[array_index].string_id = new_string_id;
            m_strings[array_index].string_name = new_string_name;
            m_strings[array_index].string_value = new_string_value;
        }

        public void remove_string(uint string_id)
        {
            uint array_index = get_array_index(string_id);
            if (array_index == UInt32.MaxValue)
                return;

            // This is reached only after the id was found, so the count is at least one here.
            // Only the first match, the one found above, is dropped.
            string_struct[] tmp_strings = new string_struct[m_totalstrings - 1];
            int tmp_index = 0;

            for (int i = 0; i < m_totalstrings; i++)
            {
                if (i != array_index)
                {
                    tmp_strings[tmp_index].string_id = m_strings[i].string_id;
                    tmp_strings[tmp_index].string_name = m_strings[i].string_name;
                    tmp_strings[tmp_index].string_value = m_strings[i].string_value;
                    tmp_index++;
                }
            }

            m_totalstrings--;
            m_strings = tmp_strings;
        }

        public uint get_num_files()
        {
            return m_totalstrings;
        }
        
	    public uint get_nextindex()
	    {
	        return m_nextindex;
	    }

        /// <summary>
        /// These accessors take a position in the array, from 0 to get_num_files()-1, not a string
        /// id.
        /// </summary>
        public uint get_string_id(uint array_index)
        {
            return m_strings[array_index].string_id;
        }
        
        public string get_string_name(uint array_index)
        {
            return m_strings[array_index].string_name;
        }
        
        public string get_string_value(uint array_index)
        {
            return m_strings[array_index].string_value;
        }

    };

}
