/*
 * Serializable snapshot of a directory tree, built recursively by the constructor. For each
 * directory it records the name, the slash-joined path from the root, the file names, and one
 * child node per subdirectory.
 */
using System;
using System.IO;
using UnityEngine;

[Serializable]
public class FileTree
{
    public string Name;
    public FileTree[] tree;
    public string [] fileName;
    public string FullName;
    public FileTree(DirectoryInfo dinfo,string rootFullName) 
    {
        Name = dinfo.Name;
        if (string.IsNullOrEmpty(rootFullName))
        {
            FullName = dinfo.Name;
        }
        else
        {
            // Children take the parent's FullName as a prefix, e.g. root "Res" with subdirectory
            // "img" gives "Res/img"; the root passes an empty string and keeps just its name.
            FullName = rootFullName + "/" + dinfo.Name;
        }
        var finfo = dinfo.GetFiles();
        var cnt = finfo.Length;
        fileName = new string[cnt];
        for (int i = 0; i < cnt; i++)
        {
            fileName[i] = finfo[i].Name;
        }
        var subDirs = dinfo.GetDirectories();
        cnt = subDirs.Length;
        tree = new FileTree[subDirs.Length];
        for (int i = 0; i < cnt; i++)
        {
            tree[i] = new FileTree(subDirs[i],FullName);
        }
    }
}
