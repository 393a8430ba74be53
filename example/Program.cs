using System;
using StfEdit;

// Usage: dotnet run --project example -- FILE [ID NAME VALUE]
if (args.Length != 1 && args.Length != 4)
{
    Console.Error.WriteLine("usage: FILE [ID NAME VALUE]");
    return 2;
}

var stf = new clsStfFile();
stf.open_file(args[0]);   // a missing file is created
if (args.Length == 4)
{
    stf.add_string(uint.Parse(args[1]), args[2], args[3]);
    stf.write_file();
}

Console.WriteLine($"file: {stf.get_filename()}");
Console.WriteLine($"next index: {stf.get_nextindex()}");
for (uint i = 0; i < stf.get_num_files(); i++)
    Console.WriteLine($"{stf.get_string_id(i)}\t{stf.get_string_name(i)}\t{stf.get_string_value(i)}");
stf.close_file();
return 0;
