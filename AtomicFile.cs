/*
 * Replaces a file's text in one step by writing it as UTF-8 without a byte-order mark to a
 * uniquely named sibling temporary file, forcing it to disk, then moving it over the target.
 */
namespace ZalreMex.Launcher;

public static class AtomicFile
{
    public static void Write(string path, string contents)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(parent);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // This runs on success too, when the move has already consumed the temporary; after
            // any failure it removes the partial file.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
