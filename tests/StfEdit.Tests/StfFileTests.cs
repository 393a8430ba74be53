/*
 * Tests for clsStfFile that compare the bytes it writes with a layout built by hand, and check
 * reading, adding, editing, removing, saving to another path and closing. Each test draws fresh
 * paths under the temp folder, and Dispose deletes them afterwards. The helpers open a path,
 * collect every entry as an (id, name, value) tuple, reopen a path to read back what was saved, or
 * create a new file, add items to it and save it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StfEdit;
using Xunit;

public class StfFileTests : IDisposable
{
    /// <summary>
    /// Every path handed out by temp_path is recorded here so Dispose can remove it; xUnit builds a
    /// new instance for each test.
    /// </summary>
    readonly List<string> m_paths = new List<string>();

    string temp_path()
    {
        string path = Path.Combine(Path.GetTempPath(), "stf-" + Guid.NewGuid() + ".stf");
        m_paths.Add(path);
        return path;
    }

    public void Dispose()
    {
        // File.Delete does nothing for a path no test created.
        foreach (string path in m_paths)
            File.Delete(path);
    }

    // The STF layout built by hand: header, entries, then the name block (in reverse when asked).
    static byte[] stf_bytes(uint nextindex, bool reverse_names, params (uint id, string name, string value)[] entries)
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        // The header is a 4-byte marker, one byte, the 4-byte next index and the 4-byte entry
        // count: 13 bytes in all.
        bw.Write(0xABCDu); bw.Write((byte)1); bw.Write(nextindex); bw.Write((uint)entries.Length);
        foreach (var e in entries)
        {
            // The length is in UTF-16 chars, not bytes: "one" writes 3, then 6 bytes of text.
            bw.Write(e.id); bw.Write(UInt32.MaxValue); bw.Write((uint)e.value.Length);
            bw.Write(Encoding.Unicode.GetBytes(e.value));
        }
        // Writing the names in reverse lets a test show that names are matched to entries by id,
        // not by position.
        foreach (var e in reverse_names ? entries.Reverse() : entries)
        {
            bw.Write(e.id); bw.Write((uint)e.name.Length); bw.Write(Encoding.ASCII.GetBytes(e.name));
        }
        return ms.ToArray();
    }

    static clsStfFile open(string path)
    {
        var stf = new clsStfFile();
        stf.open_file(path);
        return stf;
    }

    static (uint, string, string)[] entries(clsStfFile stf)
    {
        // Reads indices 0 through count-1 through the public getters.
        return Enumerable.Range(0, (int)stf.get_num_files())
            .Select(i => (stf.get_string_id((uint)i), stf.get_string_name((uint)i), stf.get_string_value((uint)i)))
            .ToArray();
    }

    static (uint, string, string)[] reopened(string path)
    {
        var stf = open(path);
        var result = entries(stf);
        stf.close_file();
        return result;
    }

    /// <summary>
    /// Open creates the missing file, so this gives a fresh STF holding just these items.
    /// </summary>
    string saved(params (uint id, string name, string value)[] items)
    {
        string path = temp_path();
        var stf = open(path);
        foreach (var e in items)
            stf.add_string(e.id, e.name, e.value);
        stf.write_file();
        stf.close_file();
        return path;
    }

    [Fact]
    public void Create_writes_the_13_byte_header_only()
    {
        string path = temp_path();
        open(path).close_file();

        // A new empty file holds only the header, with next index 1 and count 0.
        Assert.Equal(stf_bytes(1, false), File.ReadAllBytes(path));
        Assert.Empty(reopened(path));
    }

    [Fact]
    public void Read_matches_names_to_entries_by_id()
    {
        string path = temp_path();
        // Names come in reverse and the next index is 7; "zwei ü€" has 7 chars and takes 14 bytes.
        File.WriteAllBytes(path, stf_bytes(7, true, (5, "first", "one"), (9, "second", "zwei \u00fc\u20ac")));

        var stf = open(path);
        Assert.Equal(7u, stf.get_nextindex());
        Assert.Equal(new (uint, string, string)[] { (5, "first", "one"), (9, "second", "zwei \u00fc\u20ac") }, entries(stf));
        stf.write_file();
        stf.close_file();
        // Saving again writes the names in entry order and keeps the read next index of 7.
        Assert.Equal(stf_bytes(7, false, (5, "first", "one"), (9, "second", "zwei \u00fc\u20ac")), File.ReadAllBytes(path));
    }

    [Fact]
    public void Add_and_save_writes_the_layout_and_reopens()
    {
        string path = saved((1, "greeting", "hello"), (2, "farewell", "bye"));

        Assert.Equal(stf_bytes(3, false, (1, "greeting", "hello"), (2, "farewell", "bye")), File.ReadAllBytes(path));
        var stf = open(path);
        Assert.Equal(3u, stf.get_nextindex());
        Assert.Equal(new (uint, string, string)[] { (1, "greeting", "hello"), (2, "farewell", "bye") }, entries(stf));
        stf.close_file();
    }

    [Fact]
    public void Edit_changes_id_name_and_value()
    {
        string path = saved((1, "a", "b"), (2, "c", "d"));
        var stf = open(path);
        // Finds the entry by its old id 2 and gives it id 8 and the new name and value.
        stf.edit_string(2, 8, "x", "y");
        stf.write_file();
        stf.close_file();

        Assert.Equal(new (uint, string, string)[] { (1, "a", "b"), (8, "x", "y") }, reopened(path));
    }

    [Fact]
    public void Remove_drops_the_first_match_only()
    {
        string path = saved((1, "a", "b"), (2, "c", "d"));
        var stf = open(path);
        // An id that is not present leaves the table unchanged.
        stf.remove_string(9);
        Assert.Equal(new (uint, string, string)[] { (1, "a", "b"), (2, "c", "d") }, entries(stf));
        stf.remove_string(1);
        stf.write_file();
        stf.close_file();
        Assert.Equal(new (uint, string, string)[] { (2, "c", "d") }, reopened(path));

        path = temp_path();
        stf = open(path);
        stf.add_string(1, "a", "b");
        // Two entries share id 1, and removing id 1 drops only the one added first.
        stf.add_string(1, "c", "d");
        stf.add_string(2, "e", "f");
        stf.remove_string(1);
        stf.write_file();
        stf.close_file();
        Assert.Equal(new (uint, string, string)[] { (1, "c", "d"), (2, "e", "f") }, reopened(path));
    }

    [Fact]
    public void Save_as_writes_the_other_file_and_cuts_it()
    {
        string first = saved((1, "a", "b"));
        byte[] before = File.ReadAllBytes(first);
        string other = temp_path();
        // A 500-byte file shows that saving over it cuts it to the shorter STF length.
        File.WriteAllBytes(other, new byte[500]);

        var stf = open(first);
        stf.add_string(2, "c", "d");
        stf.write_file(other);
        // After saving to another path, that path becomes the current filename.
        Assert.Equal(other, stf.get_filename());
        stf.close_file();

        Assert.Equal(before, File.ReadAllBytes(first));
        Assert.Equal(stf_bytes(3, false, (1, "a", "b"), (2, "c", "d")), File.ReadAllBytes(other));
    }

    [Fact]
    public void Close_empties_the_table_and_another_file_opens()
    {
        string first = saved((1, "a", "b"));
        string second = saved((4, "x", "y"), (5, "z", "w"));

        var stf = open(first);
        // Closing clears the table to zero entries, and the same object can then open another
        // file.
        stf.close_file();
        Assert.Equal(0u, stf.get_num_files());
        stf.open_file(second);
        Assert.Equal(new (uint, string, string)[] { (4, "x", "y"), (5, "z", "w") }, entries(stf));
        stf.close_file();
    }
}
