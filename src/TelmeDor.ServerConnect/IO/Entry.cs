/*
 * Describes one file or directory as a flat record of name parts, app-relative path, site URL,
 * size and UTC timestamps. FromPath picks the file or directory constructor from what exists on
 * disk, and the directory constructors take their size from GetSize.
 */
using System;
using System.IO;
using System.Web;

namespace TelmeDor.ServerConnect.IO
{
  public class Entry
  {
    public string type;

    public string name;

    public string folder;

    public string basename;

    public string extension;

    public string path;

    public string url;

    public long size;

    public DateTime created;

    public DateTime accessed;

    public DateTime modified;

    /// <summary>
    /// Passes "none" as the size mode, so GetSize returns 0 without reading the directory's
    /// contents.
    /// </summary>
    public Entry(DirectoryInfo dir) : this(dir, "none")
    {
    }

    public Entry(DirectoryInfo dir, string folderSize)
    {
      type = "dir";
      name = dir.Name;
      // For a directory, folder is the directory itself and holds the same value as path.
      folder = PathHelper.ToAppPath(dir.FullName);
      basename = dir.Name;
      extension = "";
      path = PathHelper.ToAppPath(dir.FullName);
      url = PathHelper.ToSiteUrl(dir.FullName);
      size = GetSize(dir, folderSize);
      created = dir.CreationTimeUtc;
      accessed = dir.LastAccessTimeUtc;
      modified = dir.LastWriteTimeUtc;
    }

    public Entry(FileInfo file)
    {
      type = "file";
      name = file.Name;
      // A "/" is appended to the parent directory name before conversion, so folder names the
      // directory that contains the file.
      folder = PathHelper.ToAppPath(file.DirectoryName + "/");
      basename = Path.GetFileNameWithoutExtension(file.Name);
      extension = file.Extension;
      path = PathHelper.ToAppPath(file.FullName);
      url = PathHelper.ToSiteUrl(file.FullName);
      size = file.Length;
      created = file.CreationTimeUtc;
      accessed = file.LastAccessTimeUtc;
      modified = file.LastWriteTimeUtc;
    }

    public static Entry FromPath(string path)
    {
      // Files are checked before directories; a path that is neither yields null.
      if (File.Exists(path))
      {
        return new Entry(new FileInfo(path));
      }

      if (Directory.Exists(path))
      {
        return new Entry(new DirectoryInfo(path));
      }

      return null;
    }

    /// <summary>
    /// Mode "files" sums the lengths of direct files, and "recursive" also adds each subdirectory's
    /// total; any other value returns 0. For example, files of 10 and 20 bytes plus a subfolder
    /// holding 5 bytes give 30 for "files" and 35 for "recursive".
    /// </summary>
    public static long GetSize(DirectoryInfo dir, string folderSize)
    {
      if (folderSize != "files" && folderSize != "recursive")
      {
        return 0L;
      }

      long size = 0L;
      if (folderSize == "recursive")
      {
        foreach (DirectoryInfo subdir in dir.GetDirectories())
        {
          size += GetSize(subdir, folderSize);
        }
      }

      foreach (FileInfo file in dir.GetFiles())
      {
        size += file.Length;
      }

      return size;
    }
  }
}
