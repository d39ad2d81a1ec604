/*
 * Builds a tree describing a folder or file on disk, ready to be serialized with its lowercase
 * property names. A "folder" object reads its last write time and recursively creates children for
 * every subfolder and file. Any other type is treated as a file and records name, time and size.
 */
using System.Collections.Generic;
using System.IO;

namespace Zalrazo
{
    public class DirectoryObject
    {
        public string name { get; set; }

        public string datetime { get; set; }

        public long size { get; set; }

        public string type { get; set; }

        public List<DirectoryObject> children { get; set; }
        
        public DirectoryObject(string path, string objectType)
        {
            type = objectType;
            switch (type)
            {
                case "folder":
                    // Path.GetFileName returns an empty string for "C:\a\b\", so a trailing
                    // separator is stripped via GetDirectoryName to get "b".
                    if (!path.EndsWith(@"\"))
                    {
                        name = Path.GetFileName(path);
                    }
                    else
                    {
                        name = Path.GetFileName(Path.GetDirectoryName(path));
                    }
                    datetime = Directory.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss");
                    GetChildren(path);
                    return;
                // Folders keep size 0 and files keep children null.
                default:
                    FileInfo fi = new FileInfo(path);

                    name = fi.Name;
                    datetime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                    size = fi.Length;

                    return;
            };
            
        }

        /* Create a list of child objects. Each child is a DirectoryObject, which may contain its own child list (hence recursive) */
        void GetChildren(string path)
        {
            children = new List<DirectoryObject>();
            // Subfolders are added before files, and recursion goes as deep as the folder tree.
            string[] dirs = Directory.GetDirectories(path);

            foreach (string subdir in dirs)
            {
                DirectoryObject child = new DirectoryObject(subdir, "folder");
                children.Add(child);
            }

            string[] files = Directory.GetFiles(path);
            foreach (string filename in files)
            {
                DirectoryObject child = new DirectoryObject(filename, "file");
                children.Add(child);
            }
        }
    }
}
