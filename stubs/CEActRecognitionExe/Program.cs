// Stand-in for the product's OCR helper program: no OCR engine can be had, so the file is passed on unchanged.
// Arguments as ProcessInitializer.RecognizeFile passes them: source file, settings file, process id, action.
if (args.Length != 4 || !File.Exists(args[0]))
{
    Console.WriteLine("ERR:Expected: <source file> <settings file> <process id> <action>, with an existing source file.");
    return 1;
}
Console.WriteLine("MSG:OCR is not available on this machine; the file is passed on unchanged.");
Console.WriteLine("RESULT:" + args[0]);
return 0;
