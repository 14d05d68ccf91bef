using System;
using System.Text.Json.Serialization;

namespace ClipFinder.Models;

public enum ClipKind
{
    Text,
    Image
}

/// <summary>
/// One recorded clipboard entry. Properties are plain: the window refreshes its view after every
/// change.
/// </summary>
public sealed class ClipItem
{
    public ClipKind Kind { get; set; }
    /// <summary>
    /// Null for an image.
    /// </summary>
    public string? Text { get; set; }
    /// <summary>
    /// File name of an image clip inside the store's image folder; set by ClipStore.SaveImageAsync.
    /// </summary>
    public string? ImageFile { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public int CopyCount { get; set; } = 1;
    public string Category { get; set; } = "미분류";
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Checkbox state in the list; not saved.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected { get; set; }

    /// <summary>
    /// One line for the list: the first non-empty line of the text, or a label for an image.
    /// </summary>
    [JsonIgnore]
    public string Preview
    {
        get
        {
            if (Kind == ClipKind.Image)
                return "[이미지] " + CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");

            var text = Text ?? string.Empty;
            foreach (var line in text.Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var trimmed = line.Trim();
                    return trimmed.Length > 200 ? trimmed[..200] + "…" : trimmed;
                }
            }

            return string.Empty;
        }
    }
}
