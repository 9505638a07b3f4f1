/*
 * Command-line entry point that gathers dropped files and folders, sorts them into save XML, extra
 * XML and PNG lists, groups them into StudioExCleaner objects, and runs each object's cleanup and
 * output. Folder arguments are walked recursively for *.xml and *.png, and plain file arguments
 * are taken as they are. An argument starting with '/' sets the shared preset-removal flag, which
 * is read when each cleaner is constructed. Standard XML files are grouped by the key from
 * GetStudioExFileHash before extra files are matched against those groups, while each PNG gets its
 * own cleaner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace briteza
{
    class Program
    {
        /// <summary>
        /// Read by every StudioExCleaner constructor in Main. It stays true unless an option
        /// argument with 'p' after its leading character turns it off.
        /// </summary>
        static public bool flgOptionRemovePreset = true;
        /// <summary>
        /// Suffix that marks an XML file as an extra file for the group of its standard save XML.
        /// It is matched case-sensitively anywhere after the first character of the path.
        /// </summary>
        public static readonly string StudioExExtraFileExtension = ".extension.xml"; 

        static void Main(string[] args)
        {
            Console.WriteLine("zd - Ver 1.20\n");

            // #Data/Watermarkフォルダを作っておく
            String searchPath = System.AppDomain.CurrentDomain.BaseDirectory;
            // The folder is created before the arguments are checked, so it exists even when Main
            // returns early. Its path is handed to WatermarkControl.
            searchPath = Path.Combine(searchPath, "#Data", "Watermark");
            bool exist = System.IO.Directory.Exists(searchPath);
            if (!exist)
            {
                System.IO.Directory.CreateDirectory(searchPath);
            }
            GlobalDef.hWatermarkStudioXML = new WatermarkControl(searchPath);

            // With no arguments the program shows usage and waits for Enter instead of ending at
            // once, so the message can be read.
            if (args.Length == 0)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("実行エラー:");
                Console.WriteLine("    このウィンドウにファイルをドロップするのではなく\n    実行ファイルに直接ファイルをドロップしてください。");
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine();
                ShowUsage();
                Console.WriteLine("\n[Enter]キーを押して終了...");
                Console.ReadLine();
                return;
            }

            // ドラッグアンドドロップされたファイル名/フォルダ名を確認して
            // それぞれのファイルを処理する
            bool errorFlg = false;
            List<String> fileList = new List<string>();
            foreach (String arg in args)
            {
                bool isDirectory = System.IO.Directory.Exists(arg);
                bool isFile = System.IO.File.Exists(arg);

                // ディレクトリを検索して*.xmlを探し、ファイルリストに登録
                if (isDirectory)
                {
                    // Breadth-first walk: each dequeued folder queues its subfolders and adds its
                    // own *.xml and *.png files, so every level below the argument is searched.
                    Queue<string> searchDirs = new Queue<string>();
                    searchDirs.Enqueue(arg);

                    while (searchDirs.Count > 0)
                    {
                        string dir = searchDirs.Dequeue();

                        // ディレクトリの列挙
                        string[] subDirs = System.IO.Directory.GetDirectories(dir);
                        foreach (string subDir in subDirs)
                        {
                            searchDirs.Enqueue(subDir);
                        }

                        // Ｘｍｌファイルの列挙
                        string[] xmlFile = System.IO.Directory.GetFiles(dir, "*.xml");
                        fileList.AddRange(xmlFile);

                        // ＰＮＧファイルの列挙
                        string[] pngFile = System.IO.Directory.GetFiles(dir, "*.png");
                        fileList.AddRange(pngFile);
                    }
                }
                else if (isFile)
                {
                    fileList.Add(arg);
                }
                else if (arg[0] == '/')
                {
                    // The flag is only read later, when cleaners are built, so an option's
                    // position among the arguments does not matter and the last option wins. For
                    // "/p" the 'p' is at index 1, so the flag becomes false; for "/x" IndexOf
                    // returns -1, so it becomes true.
                    int ndxP = arg.ToLower().IndexOf("p");
                    flgOptionRemovePreset = (ndxP <= 0);
                }
                else
                {
                    // 引数が何でもない場合はエラーを表示する
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("不正な引数：{0}", arg);
                    Console.WriteLine("    引数は処理対象のファイルもしくはフォルダパスとオプション指定のみにしてください", arg);
                    Console.ForegroundColor = ConsoleColor.Gray;
                    errorFlg = true;
                }

            }

            // An invalid argument only adds the usage text; the valid paths are still processed
            // below.
            if (errorFlg)
            {
                Console.WriteLine();
                ShowUsage();
            }

            // ＰＮＧファイル及び、追加のセーブメッセージＸＭＬ以外は標準処理を当てるための処理なので
            // それ以外のファイルはここの処理の後でリストに入れ替える
            List<String> fileListStandard = new List<string>();
            List<String> fileListExtra = new List<string>();
            List<String> fileListPng = new List<string>();
            foreach (String file in fileList)
            {
                // The extension is compared without its dot and in lower case, so "A.XML" counts
                // as xml. Files with any other extension are dropped here.
                string extension = Path.GetExtension(file).Replace(".", "").ToLower();
                if (extension == "xml")
                {
                    // In "SaveData_01_01.xml.extension.xml" the extension is xml and the suffix is
                    // found past index 0, so the file goes to the extra list. The same name with
                    // the suffix in different case is treated as standard.
                    int ndx = file.IndexOf(StudioExExtraFileExtension);
                    if (ndx > 0)
                    {
                        fileListExtra.Add(file);
                    }
                    else
                    {
                        fileListStandard.Add(file);
                    }
                }
                else if (extension == "png")
                {
                    fileListPng.Add(file);
                }
            }

            // ３種類の形式の中から、フォルダスキャンなどで重複したとしてもここで処理から外す
            Dictionary<string, StudioExCleaner> studioExes = new Dictionary<string, StudioExCleaner>();
            foreach (String file in fileListStandard)
            {
                // Files that give the same key share one cleaner. When AttachFile on an existing
                // cleaner returns true, the file is reported as a duplicate.
                string hash = StudioExCleaner.GetStudioExFileHash(file);
                bool existHash = studioExes.ContainsKey(hash);
                if (existHash)
                {
                    bool result = studioExes[hash].AttachFile(file, StudioExCleaner.ESourceFileType.Standard);
                    if (result)
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("重複エラー: {0}", Path.GetFileName(file));
                        Console.WriteLine("    引数：{0}", file);
                        Console.WriteLine("    変換処理をパスします。");
                        Console.WriteLine("");
                        Console.ForegroundColor = ConsoleColor.Gray;
                    }
                }
                else
                {
                    StudioExCleaner studioEx = new StudioExCleaner(flgOptionRemovePreset);
                    studioEx.AttachFile(file, StudioExCleaner.ESourceFileType.Standard);
                    studioExes.Add(hash, studioEx);
                }
            }

            foreach (String file in fileListExtra)
            {
                // Extra files are looked up only after all standard files are grouped, so an extra
                // finds its save XML whatever the argument order. An extra whose key has no group
                // is dropped without a message.
                string hash = StudioExCleaner.GetStudioExFileHash(file);
                bool existHash = studioExes.ContainsKey(hash);
                if (existHash)
                {
                    bool result = studioExes[hash].AttachFile(file, StudioExCleaner.ESourceFileType.Extra);
                    if (result)
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("重複エラー: {0}", Path.GetFileName(file));
                        Console.WriteLine("    引数：{0}", file);
                        Console.WriteLine("    変換処理をパスします。");
                        Console.WriteLine("");
                        Console.ForegroundColor = ConsoleColor.Gray;
                    }
                }
                else
                {
                    // Xmlではセーブファイルと追加のセーブメッセージファイルの順番が重要なので
                    // 追加のセーブメッセージファイルが先に見つかった場合は無視する
                }
            }

            List<StudioExCleaner> studioExList = new List<StudioExCleaner>();
            studioExList.AddRange(studioExes.Values);

            // PNG files are neither keyed nor checked for duplicates; each becomes its own
            // cleaner, appended after the XML groups.
            foreach (String file in fileListPng)
            {
                StudioExCleaner studioEx = new StudioExCleaner(flgOptionRemovePreset);
                studioEx.AttachFile(file, StudioExCleaner.ESourceFileType.PNG);
                studioExList.Add(studioEx);
            }

            // 処理とコンソールへの表示
            foreach (StudioExCleaner studioEx in studioExList)
            {
                // Each cleaner is cleaned, passed to OutputFile with a null argument and then
                // reported, one cleaner at a time.
                studioEx.Cleanup();
                studioEx.OutputFile(null);
                studioEx.ShowResultMessage();
            }

            Console.WriteLine("\n[Enter]キーを押して終了...");
            Console.ReadLine();

        } // Main


        /// <summary>
        /// Printed after an invalid argument and when Main gets no arguments. The example pairs a
        /// save XML with its .extension.xml file and the /p option, which keeps preset data.
        /// </summary>
        public static void ShowUsage()
        {
            Console.WriteLine("◆ zd 使用方法");
            Console.WriteLine("使用方法:");
            Console.WriteLine("    引数に処理対象ファイルもしくはフォルダを指定するか");
            Console.WriteLine("    処理したいファイルを実行ファイルに直接ドラッグ&ドロップしてください。");
            Console.WriteLine("");
            Console.WriteLine("使用例:");
            Console.WriteLine("    zd <option> <file or folder> ... <file or folder>");
            Console.WriteLine("    zd /p SaveData_01_01.xml SaveData_01_01.xml.extension.xml");
            Console.WriteLine("");
            Console.WriteLine("オプション:");
            Console.WriteLine("    /p  :  プリセット情報を消去しない");
            Console.WriteLine("");
        }
    }
}
