using System.Text;
using System.Text.Json;

namespace Obtalix.Core.Bridge;

/// <summary>
/// The two files the chat runs on, one JSON message per line: the inbox the user writes to Claude
/// Code and the outbox Claude Code answers in. Nothing is deleted; a reader keeps a cursor, the
/// byte offset it has read up to.
/// </summary>
public static class ChatBox
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBTALIX", "Revit", "chat");

    public static string Inbox => Path.Combine(Folder, "inbox.jsonl");

    public static string Outbox => Path.Combine(Folder, "outbox.jsonl");

    /// <summary>
    /// The whole lines written after <paramref name="cursor"/>, and the cursor after the last of
    /// them. A line still being written is left for the next read; a line that is not a message is
    /// skipped. A missing file has nothing yet, and a file shorter than the cursor is read again
    /// from the start.
    /// </summary>
    public static (IReadOnlyList<ChatLine> Lines, long Cursor) ReadFrom(string path, long cursor)
    {
        if (!File.Exists(path)) return ([], cursor);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (cursor > stream.Length) cursor = 0;
        stream.Position = cursor;
        var bytes = new byte[stream.Length - cursor];
        stream.ReadExactly(bytes);
        var end = Array.LastIndexOf(bytes, (byte)'\n');
        if (end < 0) return ([], cursor);
        var lines = new List<ChatLine>();
        foreach (var text in Encoding.UTF8.GetString(bytes, 0, end + 1).Split('\n'))
        {
            if (text.Trim().Length == 0) continue;
            try
            {
                if (JsonSerializer.Deserialize<ChatLine>(text) is { } line) lines.Add(line);
            }
            catch (JsonException) { }
        }
        return (lines, cursor + end + 1);
    }

    /// <summary>Adds the message as one line at the end of the file, creating the folder and file.</summary>
    public static void Append(string path, ChatLine line)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, JsonSerializer.Serialize(line) + "\n", new UTF8Encoding(false));
    }
}
