/*
 * Packs a directory into one archive file with a native compressor, and unpacks it again. The
 * archive is a sequence of blocks, each an 8-byte Int64 length followed by that many compressed
 * bytes. The first block is the binary-serialized FileTree of the directory; the rest are the
 * files in the order Write walks the tree, with a node's own files before its subdirectories.
 * Unpacking is a chain of Unity coroutines started on the static scene, which reads the same
 * blocks in the same order, while a separate coroutine reports read progress in deComProcess.
 * Every block reuses the static buffer and the shared MemoryStream, so packing and unpacking runs
 * must not overlap.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;
using nativeCom;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
/// <summary>
/// 压缩与解压缩
/// </summary>
public class Compress 
{
    /// <summary>
    /// Working buffer handed to every native compress and decompress call; it is allocated once, at
    /// 16 MiB, and shared by all runs.
    /// </summary>
    private static byte [] dataBuffer = new byte[16*1024*1024];
    /// <summary>
    /// Scratch stream holding one block's compressed bytes; each block clears it first, so its
    /// contents are valid only until the next block starts.
    /// </summary>
    static MemoryStream compressedData = new MemoryStream();//用于操作
    /// <summary>
    /// 压缩
    /// </summary>
    /// <param name="sm_in"></param>
    /// <param name="dms"></param>
    private static void CompressTo(Stream sm_in, Stream dms) 
    {
        cls_nativeCom.Instance.Compress_(sm_in, dms, dataBuffer);
    }
    /// <summary>
    /// 解压
    /// </summary>
    /// <param name="cms"></param>
    /// <param name="dms"></param>
    static void DecompressTo(Stream cms, Stream dms) 
    {
        cls_nativeCom.Instance.Decompress_(cms, dms,dataBuffer);
    }
    /// <summary>
    /// 压缩文件
    /// </summary>
    /// <param name="path"></param>
    public static void CompressTo(string path) 
    {
        DirectoryInfo dinfo = new DirectoryInfo(path);
        FileTree ft = new FileTree(dinfo,string.Empty);
        // The tree was built before this file is created, so the new archive, written as
        // <dir>/<dir>.zip inside the directory itself, does not appear in it; FileMode.Create
        // truncates any file of that name.
        FileStream fs = new FileStream(path + "/" + dinfo.Name +".zip",FileMode.Create,FileAccess.Write);
        // Running count of bytes written to the archive; each block adds 8 plus its compressed
        // length.
        Int64 startIdx = 0;
        MemoryStream ms_ = new MemoryStream();
        BinaryFormatter bf = new BinaryFormatter();
        bf.Serialize(ms_, ft);
        // Rewinds so the compressor reads the serialized tree from its start; the tree becomes the
        // first block.
        ms_.Position = 0;

        CompressTo(fs, ms_,ref startIdx);
        ms_.Dispose();
        ms_.Close();
        //压缩件
        string rootPath = dinfo.Parent.FullName;
        Write(rootPath, fs,ref startIdx, ft);

        fs.Dispose();
        fs.Close();
    }
    /// <summary>
    /// 压缩文件
    /// </summary>
    /// <param name="fs">写入的文件流</param>
    /// <param name="source">需要压缩的数据</param>
    /// <param name="startIdx">写入的位置</param>
    private static void CompressTo(FileStream fs,Stream source,ref Int64 startIdx)
    {
        compressedData.SetLength(0);
        CompressTo(source, compressedData);
        // A source that compresses to 100 bytes produces 8 bytes of length and then 100 data
        // bytes, and startIdx grows by 108.
        Int64 tmpIdx = compressedData.Length;
        var bts = BitConverter.GetBytes(tmpIdx);
        fs.Write(bts,0,bts.Length);
        startIdx += bts.Length;
        bts = new byte[tmpIdx];
        // Rewinds so Read copies the block from its first byte.
        compressedData.Position = 0;
        compressedData.Read(bts, 0, bts.Length);
        fs.Write(bts, 0, bts.Length);
        startIdx += tmpIdx;
    }
    /// <summary>
    /// 写文件
    /// </summary>
    /// <param name="rootPath">所在的相对目录</param>
    /// <param name="fs">写入的目录</param>
    /// <param name="ft"></param>
    static void Write(string rootPath,FileStream fs,ref Int64 startIdx, FileTree ft)
    {
        // Depth-first walk: this node's files first, then each subdirectory recursively; Read must
        // consume blocks in exactly this order.
        int cnt = ft.fileName.Length;
        for (int i = 0; i < cnt; i++)
        {
            //读取文件写入流中
            FileStream fstmp = new FileStream(rootPath + "/" + ft.FullName + "/" + ft.fileName[i], FileMode.Open, FileAccess.Read);
            CompressTo(fs, fstmp,ref startIdx);
            fstmp.Dispose();
            fstmp.Close();
        }
        cnt = ft.tree.Length;
        for (int i = 0; i < cnt; i++)
        {
            Write(rootPath, fs,ref startIdx, ft.tree[i]);
        }
    }
    public static MonoBehaviour scene;
    public static float deComProcess;
    /// <summary>
    /// 解压缩
    /// </summary>
    /// <param name="path"></param>
    public static IEnumerator DeCompressTo(string path) 
    {
        // Progress starts at zero and is then updated every frame by a coroutine run on scene,
        // which must be set before this is called.
        deComProcess = 0;
        FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
        scene.StartCoroutine(UpdateCompressProcess(fs));
        byte [] bts = new byte[8];
        fs.Read(bts,0,bts.Length);
        // The first block header gives the length of the compressed FileTree.
        var len = BitConverter.ToInt64(bts, 0);
        var ms = new MemoryStream();
        //解压文件获取目录
        yield return DeCompressTo(fs, ms,len);
        //解压缩
        BinaryFormatter bf = new BinaryFormatter();
        // The binder limits deserialization to FileTree and FileTree[]; any other type name in the
        // stream throws SerializationException.
        bf.Binder = new FileTreeBinder();
        var ft = bf.Deserialize(ms) as FileTree;

        var finfo = new FileInfo(path);
        // The extraction base is the archive's own directory: the root node's files land there
        // directly, and its subdirectories become named child folders.
        yield return Read(finfo.Directory.FullName, fs, ft);
        yield return 0.1f;
        ms.Close();
        ms.Dispose();
        fs.Close();
        fs.Dispose();
    }
    /// <summary>
    /// 只允许目录结构的类型
    /// </summary>
    sealed class FileTreeBinder : SerializationBinder
    {
        /// <summary>
        /// Only these two type names resolve, whatever assembly name is given; every other name
        /// throws.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(FileTree).FullName)
            {
                return typeof(FileTree);
            }
            if (typeName == typeof(FileTree[]).FullName)
            {
                return typeof(FileTree[]);
            }
            throw new SerializationException("不允许的类型:" + typeName);
        }
    }
    /// <summary>
    /// 更新压缩进度
    /// </summary>
    /// <param name="fs"></param>
    /// <returns></returns>
    static IEnumerator UpdateCompressProcess(FileStream fs)
    {
        // Runs once per frame until the archive stream reaches its end; the value is Position /
        // Length, e.g. 512 of 2048 bytes read gives 0.25. The log shows the value from the
        // previous frame.
        while (fs.Position <fs.Length)
        {
            Debug.Log("更新进度:" + deComProcess);
            deComProcess = fs.Position * 1.0f / fs.Length;
            yield return null;
        }
    }
    /// <summary>
    /// 解压缩
    /// </summary>
    /// <param name="fs"></param>
    /// <param name="source"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    static IEnumerator DeCompressTo(FileStream fs,Stream source,Int64 count) 
    {
        //不能循环读取 会报错
        byte[] bts = new byte[count];
        // Reads the whole block in one call; count is cast to int, so a block must stay below 2
        // GB.
        fs.Read(bts, 0, (int)count);
        //防止读取前面数据造成影响
        compressedData.SetLength(0);
        compressedData.Position = 0;
        compressedData.Write(bts, 0, (int)count);
        yield return null;
        DecompressTo(compressedData, source);
    }
    static IEnumerator Read(string rootPath, FileStream fs, FileTree ft) 
    {
        if (!Directory.Exists(rootPath))
        {
            Directory.CreateDirectory(rootPath);
        }
        var len = ft.fileName.Length;
        Debug.Log("解压文件:" + len);
        for (int i = 0; i < len; i++)
        {
            // ChildPath rejects names that could leave rootPath before any file is created.
            var filePath = ChildPath(rootPath, ft.fileName[i]);
            var tmpFs = new FileStream(filePath,FileMode.Create,FileAccess.Write);
            Debug.Log("解压:" + filePath);
            byte [] bts = new byte[8];
            // Each file block starts with its 8-byte compressed length, read here before the
            // payload.
            fs.Read(bts,0,bts.Length);
            yield return null;
            Int64 count = BitConverter.ToInt64(bts, 0);
            // Waiting on the nested coroutine keeps the blocks in order, because the next header
            // read must start right after this payload.
            yield return scene.StartCoroutine(DeCompressTo(fs,tmpFs,count));
            yield return null;
            tmpFs.Close();
            tmpFs.Dispose();
        }
        len = ft.tree.Length;
        for (int i = 0; i < len; i++)
        {
            // Subdirectories are extracted after the node's files, matching Write's order.
            yield return scene.StartCoroutine(Read(ChildPath(rootPath, ft.tree[i].Name), fs, ft.tree[i]));
        }
    }
    /// <summary>
    /// 拼接目录下的单个文件名或目录名
    /// </summary>
    private static string ChildPath(string rootPath, string name)
    {
        // Rejects empty names, "." and "..", names containing a separator
        // (Path.GetFileName("a/b.txt") is "b.txt", which differs from the name) and rooted paths,
        // so the result stays one level below rootPath.
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name != Path.GetFileName(name) || Path.IsPathRooted(name))
        {
            throw new IOException("无效的文件名:" + name);
        }
        return rootPath + "/" + name;
    }
}
