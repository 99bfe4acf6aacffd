/*
 * Runs a command-line clipboard tool. Main turns each argument word into a Cmd object in order,
 * and display, faction, files and put also take the next word. It then runs the whole list on one
 * STA thread. Each Cmd subclass does one clipboard job in eval: listing formats, dumping data as
 * text or hex, setting text, building a file-drop list, marking files for cut or copy, or acting
 * on listed files. The commands share state only through the system clipboard, so later ones see
 * what earlier ones wrote, as in "in t2f fcopy".
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;

using System.Collections.Generic;

namespace clip
{
    abstract class Cmd
    {
        /// <summary>
        /// Clipboard format name for a 4-byte stream that holds the file action. SetDropEffectCmd
        /// writes it, and FileActionCmd reads its first byte for drop, where 2 means move.
        /// </summary>
        protected const string DropEffect = @"Preferred DropEffect";

        public abstract void eval();
        
    }

    class FormatsCmd : Cmd
    {
        public override void eval()
        {
            Console.WriteLine(@"Enumerating Formats:");

            // When GetDataObject returns null, the fallback is a new, empty DataObject with no
            // formats, so only the heading is printed.
            string[] fmts = (Clipboard.GetDataObject() ?? new DataObject()).GetFormats();
            foreach (string str in fmts)
            {
                Console.WriteLine(@"  {0}", str);
            }
        }
    }
    
    class DisplayCmd : Cmd
    {
        string format;
        public DisplayCmd(string format)
        {
            this.format = format;
        }

        /// <summary>
        /// An array prints as a count followed by each element, recursing so nested arrays expand.
        /// A MemoryStream is dumped as hex lines of up to 32 bytes, read from its current position.
        /// Anything else goes through ToString.
        /// </summary>
        public static void PrettyPrint(Object obj)
        {
            if (obj is Array)
            {
                Console.WriteLine(@"{0} Entries:", (obj as Array).Length);
                foreach( object x in (obj as Array) )
                {
                    PrettyPrint(x);
                }
            }
            else if (obj is MemoryStream)
            {
                MemoryStream stream = (MemoryStream)obj;
                Console.WriteLine(@"Dumping MemoryStream (Length={0}, Capacity={1})",
                                   stream.Length, stream.Capacity);
                char[] buf = new char[32];
                int j = 0;
                // Bytes collect in buf and are flushed when the 33rd arrives. A 40-byte stream
                // prints one full line inside the loop and an 8-byte line after it. An exactly
                // 32-byte stream prints its only line after the loop. An empty stream prints just
                // padding and the separator.
                for (int i = 0; i < stream.Length; i ++)
                {
                    if (j == 32)
                    {
                        WriteHexLine(buf, j);
                        j = 0;
                    }
                    // ReadByte advances the stream, so the dump begins wherever Position already
                    // stands; each byte becomes a char so it can also be shown as text.
                    buf[j++] =  (char )stream.ReadByte();
                }
                WriteHexLine(buf, j);
            }
            else
                Console.WriteLine(obj.ToString());
        }

        /// <summary>
        /// Writes one dump line for the first c chars of buf. The first 8 are written as two-digit
        /// hex, then a || separator, then the next 8 as hex, with each half padded with blanks when
        /// c is short. After that all c chars are written as text, with control characters shown as
        /// dots.
        /// </summary>
        public static void WriteHexLine(char[] buf, int c)
        {
            int i = 0;
            for (i = 0; i < 8 && i < c; ++i)
                Console.Write("{0:X2} ", (int )buf[i]);
            for (; i < 8; ++i)
                Console.Write("   ");
            Console.Write(@"|| ");
            for (; i < 16 && i < c; ++i)
                Console.Write("{0:X2} ", (int)buf[i]);
            for (; i < 16; ++i)
                Console.Write("   ");
            for (i = 0; i < 32 && i < c; i++)
            {
                if (!Char.IsControl(buf[i]))
                    Console.Write("{0}", buf[i]);
                else
                    Console.Write(@".");
            }

            Console.WriteLine();
        }

        public override void eval()
        {
            // Checking first means an absent format prints a message instead of handing null to
            // PrettyPrint; the text command arrives here with the format name Text.
            if (Clipboard.ContainsData(format))
            {
                PrettyPrint(Clipboard.GetData(format));
            }
            else
            {
                Console.WriteLine(@"No data in format : {0}", format);
            }
        }
    }


    /// <summary>
    /// Marks the clipboard's files for cut or copy by storing the Preferred DropEffect stream that
    /// the drop command later reads.
    /// </summary>
    class SetDropEffectCmd : Cmd
    {
        MemoryStream effect;

        public SetDropEffectCmd(string effect)
        {
            byte[] data = { 0, 0, 0, 0 };
            data[1] = data[2] = data[3] = 0;
            // Only the exact word cut gives byte 2, which drop treats as move; any other word
            // gives 5, which drop treats as copy.
            if (effect == "cut")
                data[0] = 2;
            else
                data[0] = 5;

            this.effect = new MemoryStream(4);
            this.effect.Write(data, 0, data.Length);
            // Rewinding means readers of the stream begin at byte 0 rather than at its end after
            // the write.
            this.effect.Position = 0;
            
        }

        public override void eval()
        {
            DataObject dataObj = new DataObject();
            
            dataObj.SetData(DropEffect, effect);
            
            // The file list is read before Clear below and carried into the new DataObject with
            // the effect; clearing first would lose it.
            if (Clipboard.ContainsFileDropList())
            {   
                dataObj.SetData(DataFormats.FileDrop, FileActionCmd.GetFileNames());
            }
            
            Clipboard.Clear();
            // Passing true asks for the data to stay on the clipboard after this process exits.
            Clipboard.SetDataObject(dataObj, true);
        }
    }

    /// <summary>
    /// Prints usage text. Main also queues it after an unknown word, and NextArg runs it before
    /// exiting when an argument is missing.
    /// </summary>
    class HelpCmd : Cmd
    {

        public override void eval()
        {
            Console.WriteLine(@"Clip v1.11 - A Clipboard tool for the Command Line");
            Console.WriteLine(@"March 2009 (c) Ixvetia Eltator (author@example.com)");
            Console.WriteLine();
    
            Console.WriteLine(@"Usage:");
            Console.WriteLine(@"  clip <cmd sequence>");
            Console.WriteLine();

            Console.WriteLine(@"Commands:");
            Console.WriteLine(@"formats - Lists data formats currently available in the Clipboard");
            Console.WriteLine(@"text    - If the clipboard has text, display it");
            Console.WriteLine(@"clear   - Clears clipboard");
            Console.WriteLine(@"in      - Copies stdin to clipboard as text");
            Console.WriteLine(@"put <text> - Puts text into clipboard.");
            Console.WriteLine();

            Console.WriteLine(@"flist   - List files in clipboard (uses ""FileDrop"" format)");
            Console.WriteLine(@"fcopy   - Copy files in clipboard to current dir");
            Console.WriteLine(@"fmove   - Move files in clipboard to current dir");
            Console.WriteLine(@"fdelete - Delete files in clipboard to current dir");
            Console.WriteLine(@"faction <cmd> - Executes the specified command as the action.");
            Console.WriteLine(@"          Possible use: delegate file copy to robocopy.");
            Console.WriteLine(@"files <wildcard> - Extends (uniquely) the file list in the clipboard.");
            Console.WriteLine(@"cut     - Sets the shell action for files to 'cut'");
            Console.WriteLine(@"copy    - Sets the shell action for files to 'copy'");
            Console.WriteLine(@"paste,drop - Executes the current shell action, like a shell 'paste'.");
            Console.WriteLine();

            Console.WriteLine(@"display <format name>");
            Console.WriteLine(@"        - Displays clipboard data (if possible). Format names are those");
            Console.WriteLine(@"          listed by ""formats"" command. Use doubles quotes if format");
            Console.WriteLine(@"          names have spaces");
            Console.WriteLine();

            Console.WriteLine(@"t2f     - Text to Files: takes the current text data in the clipboard and "); 
            Console.WriteLine(@"          converts it into a list of filenames for pasting. Each text line");
            Console.WriteLine(@"          is treated as a file path.");
            Console.WriteLine();

            Console.WriteLine(@"Ex: Copy file contents to clipboard.");
            Console.WriteLine(@" > type test.text | clip in");
            Console.WriteLine();
            
            Console.WriteLine(@"Ex: Copy clipboard contents to file.");
            Console.WriteLine(@" > clip text > test.txt");
            Console.WriteLine();

            Console.WriteLine(@"Ex: Put *.txt files in clipboard.");
            Console.WriteLine(@" > clip files *.txt");
            Console.WriteLine();
            
            Console.WriteLine(@"Ex: Cuts *.txt files into the clipboard.");
            Console.WriteLine(@" > clip files *.txt cut");
            Console.WriteLine();
            
            Console.WriteLine(@"Further, clip commands are executed in sequence. Hence we have:");

            Console.WriteLine(@"Ex: Copy txt files from all subdirs to current dir.");
            Console.WriteLine(@" > dir *.txt /s/b | clip in t2f fcopy");
            Console.WriteLine();

            Console.WriteLine(@"Ex: Convert clipboard content to plain text.");
            Console.WriteLine(@" > clip text | clip in");
        }
    }

    class StdInToClipBoardCmd : Cmd
    {
        public override void eval()
        {
            // Reads standard input to its end, so this waits until piped input closes; the whole
            // text, line breaks included, becomes the clipboard text.
            string data = Console.In.ReadToEnd();
            Clipboard.SetText(data);
        }
    }

    class FileActionCmd : Cmd
    {
        private string action;
        public FileActionCmd(string action)
        {
            this.action = action;
        }

        /// <summary>
        /// Returns the clipboard's FileDrop paths, or null when that format is absent;
        /// SetDropEffectCmd and FileToClipboard use it as well.
        /// </summary>
        public static string[] GetFileNames()
        {
            if (Clipboard.ContainsData(DataFormats.FileDrop))
            {
                return (string[]) Clipboard.GetData(DataFormats.FileDrop);
            }
            else
                return null;
        }

        public override void eval()
        {
            string [] filenames = GetFileNames();
            
            if (filenames == null)
                Console.WriteLine(@"No ""FileDrop"" format in clipboard.");
            else 
            {
                if (action == "list")
                {
                    DisplayCmd.PrettyPrint(filenames);
                }
                else 
                {
                    if (action == "drop")
                    {
                        // drop resolves to a concrete action from the first byte of the Preferred
                        // DropEffect stream. Byte 2, as written by cut, gives move; a missing
                        // stream or any other byte gives copy. The result is stored back in
                        // action.
                        MemoryStream effect = (MemoryStream) Clipboard.GetData(DropEffect);
                        if (effect == null)
                            action = "copy";
                        else
                        {
                            int r = effect.ReadByte();
                            if (r == 2)
                                action = "move";
                            else
                                action = "copy";
                        }
                    }

                    // Each file is announced, then handled. copy and move target the bare file
                    // name, so the file lands in the current directory. Both throw when that name
                    // already exists there, and nothing here catches the exception.
                    foreach (string f in filenames)
                    {
                        Console.WriteLine(@"{0} {1}", action, f);
                        if (action == "copy")
                            File.Copy(f, Path.GetFileName(f));
                        else if (action == "move")
                            File.Move(f, Path.GetFileName(f));
                        else if (action == "delete")
                            File.Delete(f);
                        else
                        {
                            // Any other action word is started as a program with the path passed
                            // twice, each time quoted. For C:\a b.txt, the arguments are "C:\a
                            // b.txt" "C:\a b.txt". Each process is awaited before the next file
                            // starts.
                            string arguments = String.Format(@"""{0}"" ""{0}""", f);
                            Console.WriteLine(@"> {0} {1}", action, arguments);
                            System.Diagnostics.Process p = System.Diagnostics.Process.Start(action, arguments);
                            p.WaitForExit();
                            p.Dispose();
                        }
                        
                    }
                }
            }
        }
    }

    class FileToClipboard : Cmd
    {
        private string pattern;
        public FileToClipboard(string pattern)
        {
            this.pattern = pattern;
        }

        public override void eval()
        {
            // GetFiles matches the wildcard in the current directory only, not in subfolders, and
            // returns full paths, the form FileDrop holds.
            string [] matchingFiles = Directory.GetFiles(Environment.CurrentDirectory, pattern);
            string[] currentFiles = FileActionCmd.GetFileNames();

            int count = 0;
            // Files already on the clipboard are appended after the new matches unless an
            // identical string is present, and case counts in that comparison. With 3 matches and
            // 2 held files, 1 of them a match, the list and the printed count become 4.
            if (currentFiles != null)
            {
                List<string> allFiles = new List<string>(matchingFiles);
                foreach (string s in currentFiles)
                {
                    if (!allFiles.Contains(s))
                    {
                        allFiles.Add(s);
                    }
                }
                count = allFiles.Count;
                Clipboard.SetData(DataFormats.FileDrop, allFiles.ToArray());
            }
            else
            {
                count = matchingFiles.Length;
                Clipboard.SetData(DataFormats.FileDrop, matchingFiles);
            }
            Console.WriteLine(@"Total {0} files.", count);
        }
    
    }

    class ClearCmd : Cmd
    {
        public override void eval()
        {
            Clipboard.Clear();
        }
    }

    class TextToFileListCmd : Cmd
    {
        public override void eval()
        {
            // Without text on the clipboard nothing changes.
            if (Clipboard.ContainsText())
            {
                List<string> list = new List<string>();
                string text = Clipboard.GetText();
                // Only CRLF splits lines, so text with bare LF stays one entry. Empty pieces are
                // dropped before trimming, so a line of spaces still yields an empty string.
                foreach (string filename in text.Split( new string[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries ) )
                {
                    list.Add(filename.Trim());
                }

                // For the text "a.txt\r\n\r\n b.txt " the list is a.txt and b.txt, written as
                // FileDrop for the file commands.
                Clipboard.SetData(DataFormats.FileDrop, list.ToArray());
            }
        }
    }

    class PutTextCmd : Cmd
    {
        string text;
        public PutTextCmd(string text)
        {
            this.text = text;
        }

        public override void eval()
        {
            Clipboard.SetText(this.text);
        }
    }

    class Program
    {
        /// <summary>
        /// Filled by Main before the worker thread starts and only read there; ClipThread ignores
        /// its argument and uses this field.
        /// </summary>
        static List<Cmd> cmds;

        private static void eval(List<Cmd> cmds)
        {
            foreach (Cmd cmd in cmds)
            {
                cmd.eval();
            }
        }

        private static void ClipThread(object obj)
        {
            eval(cmds);
        }

        /// <summary>
        /// Returns the word after args[i]. When it is missing, this prints help and exits with code
        /// 1. Environment.Exit does not return, so the null never reaches a caller.
        /// </summary>
        private static string NextArg(string[] args, int i)
        {
            if (i + 1 < args.Length)
                return args[i + 1];
            Console.WriteLine(@"Missing argument for: {0}", args[i]);
            new HelpCmd().eval();
            Environment.Exit(1);
            return null;
        }

        static void Main(string[] args)
        {
            cmds = new List<Cmd>();
            for (int i = 0; i < args.Length; i ++)
            {
                string str = args[i];
                if (str == "formats")
                    cmds.Add(new FormatsCmd());
                else if (str == "display")
                {
                    // Commands that take an argument consume the next word; if none follows,
                    // NextArg shows the usage and the process fails before anything runs.
                    cmds.Add(new DisplayCmd(NextArg(args, i)));
                    // Skips the consumed word so it is not parsed as a command.
                    i++;
                }
                else if (str == "text")
                    cmds.Add(new DisplayCmd("Text"));
                else if (str == "/?" || str == "?" || str == "-h" || str == "-help")
                    cmds.Add(new HelpCmd());
                else if (str == "in")
                    cmds.Add(new StdInToClipBoardCmd());
                else if (str == "flist")
                    cmds.Add(new FileActionCmd("list"));
                else if (str == "fcopy")
                    cmds.Add(new FileActionCmd("copy"));
                else if (str == "fmove")
                    cmds.Add(new FileActionCmd("move"));
                else if (str == "fdelete")
                    cmds.Add(new FileActionCmd("delete"));
                else if (str == "paste" || str == "drop")
                    cmds.Add(new FileActionCmd("drop"));
                else if (str == "faction")
                {
                    cmds.Add(new FileActionCmd(NextArg(args, i)));
                    i++;
                }
                else if (str == "files")
                {
                    cmds.Add(new FileToClipboard(NextArg(args, i)));
                    i++;
                }
                else if (str == "cut")
                    cmds.Add(new SetDropEffectCmd(str));
                else if (str == "copy")
                    cmds.Add(new SetDropEffectCmd(str));
                else if (str == "clear")
                    cmds.Add(new ClearCmd());
                else if (str == "t2f")
                    cmds.Add(new TextToFileListCmd());
                else if (str == "put")
                {
                    cmds.Add(new PutTextCmd(NextArg(args, i)));
                    i++;
                }
                else
                {
                    // Parsing continues after an unknown word, so the other commands still run,
                    // with help printed at this point in the sequence.
                    Console.WriteLine(@"Unknown Option: {0}", str);
                    cmds.Add(new HelpCmd());
                }
            }

            Thread t = new Thread(ClipThread);
            // Windows Forms clipboard calls need a single-threaded apartment, so the commands run
            // on a new STA thread; Join keeps Main waiting until the whole sequence finishes.
            t.SetApartmentState(ApartmentState.STA);

            t.Start();
            t.Join();

        }

 

    }
}
