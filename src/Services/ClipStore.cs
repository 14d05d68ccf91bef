using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ClipFinder.Models;

namespace ClipFinder.Services;

/// <summary>
/// Keeps the clip history (clips.json) and the image files (images\) in a folder the user picks.
/// The chosen folder is remembered in storage-root.txt beside the Auth folder.
/// </summary>
public sealed class ClipStore
{
    private const string HistoryFileName = "clips.json";
    private const string ImageFolderName = "images";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true
    };

    /// <summary>
    /// Saves run one at a time, in the order they were asked for, so an older list never
    /// overwrites a newer one.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly string _settingsPath;

    public ClipStore()
    {
        var appFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenviTro",
            "ClipFinder");
        _settingsPath = Path.Combine(appFolder, "storage-root.txt");
        var saved = File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath, Encoding.UTF8).Trim() : string.Empty;
        RootPath = saved.Length > 0 ? saved : Path.Combine(appFolder, "History");
    }

    public string RootPath { get; private set; }

    /// <summary>
    /// No history file yet gives an empty list; a file that can't be read or parsed throws.
    /// </summary>
    public async Task<List<ClipItem>> LoadAsync()
    {
        var path = Path.Combine(RootPath, HistoryFileName);
        if (!File.Exists(path))
            return new List<ClipItem>();

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<ClipItem>>(stream, JsonOptions)
            ?? throw new InvalidDataException("저장된 클립 기록을 읽을 수 없습니다.");
    }

    public async Task SaveAsync(IEnumerable<ClipItem> clips)
    {
        // The list is read now, on the caller's thread, before it can change.
        var payload = JsonSerializer.SerializeToUtf8Bytes(clips.ToList(), JsonOptions);
        var root = RootPath;
        await WriteInTurnAsync(() => WriteHistory(root, payload));
    }

    /// <summary>
    /// Writes the PNG and ties it to the item, before the item joins the list.
    /// </summary>
    public async Task SaveImageAsync(ClipItem item, byte[] png)
    {
        var folder = Path.Combine(RootPath, ImageFolderName);
        Directory.CreateDirectory(folder);
        var fileName = Guid.NewGuid().ToString("N") + ".png";
        await File.WriteAllBytesAsync(Path.Combine(folder, fileName), png);
        item.ImageFile = fileName;
    }

    public byte[]? LoadImageBytes(ClipItem item)
    {
        var path = ImagePath(RootPath, item);
        return path is not null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void DeleteImage(ClipItem item)
    {
        var path = ImagePath(RootPath, item);
        if (path is not null)
            File.Delete(path);
    }

    /// <summary>
    /// Writes the history and the image files into the new folder, then makes it the root from
    /// now on and after a restart. On failure it throws and the old folder stays in use.
    /// </summary>
    public async Task ChangeRootAsync(string folder, IEnumerable<ClipItem> clips)
    {
        var newRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var items = clips.ToList();
        var payload = JsonSerializer.SerializeToUtf8Bytes(items, JsonOptions);
        var oldRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RootPath));
        await WriteInTurnAsync(() =>
        {
            Directory.CreateDirectory(Path.Combine(newRoot, ImageFolderName));
            // Choosing the same folder again only rewrites the history and the setting.
            var sameFolder = string.Equals(oldRoot, newRoot, StringComparison.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                var source = ImagePath(oldRoot, item);
                if (!sameFolder && source is not null && File.Exists(source))
                    File.Copy(source, ImagePath(newRoot, item)!, true);
            }

            WriteHistory(newRoot, payload);
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            ClientIdentity.WriteAtomic(_settingsPath, Encoding.UTF8.GetBytes(newRoot));
            RootPath = newRoot;
        });
    }

    /// <summary>
    /// Runs a write off the caller's thread, one at a time through the gate.
    /// </summary>
    private async Task WriteInTurnAsync(Action write)
    {
        await _writeGate.WaitAsync();
        try
        {
            await Task.Run(write);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private static void WriteHistory(string root, byte[] payload)
    {
        Directory.CreateDirectory(root);
        ClientIdentity.WriteAtomic(Path.Combine(root, HistoryFileName), payload);
    }

    private static string? ImagePath(string root, ClipItem item) =>
        item.ImageFile is null ? null : Path.Combine(root, ImageFolderName, item.ImageFile);
}
