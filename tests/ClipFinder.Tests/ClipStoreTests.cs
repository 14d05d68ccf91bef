/*
 * Covers ClipStore round trips: the history and image files written by one instance and read by a
 * new one, deleting an image, an empty or unreadable history file, and moving the store to a new
 * root that a new instance must pick up from the saved setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClipFinder.Models;
using ClipFinder.Services;
using Xunit;

namespace ClipFinder.Tests;

public sealed class ClipStoreTests : TestProfile
{
    /// <summary>
    /// SaveImageAsync writes the bytes as given and LoadImageBytes reads them back, so the test
    /// compares the arrays directly.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

    [Fact]
    public async Task History_and_images_survive_a_restart_and_images_go_on_delete()
    {
        var store = new ClipStore();
        var createdAt = new DateTime(2026, 12, 1, 9, 30, 0);
        var text = new ClipItem
        {
            Kind = ClipKind.Text, Text = "public class A\nsecond", CreatedAt = createdAt,
            CopyCount = 3, Category = "코드", IsFavorite = true, IsSelected = true
        };
        var image = new ClipItem { Kind = ClipKind.Image };
        // The image is saved first so that ImageFile is already set when SaveAsync serializes the
        // list.
        await store.SaveImageAsync(image, Png);
        await store.SaveAsync(new[] { text, image });

        var reopened = new ClipStore();
        var loaded = await reopened.LoadAsync();

        Assert.Equal(2, loaded.Count);
        var loadedText = loaded[0];
        // IsSelected was true but carries JsonIgnore, so it loads as false.
        Assert.Equal((ClipKind.Text, "public class A\nsecond", createdAt, 3, "코드", true, false),
            (loadedText.Kind, loadedText.Text, loadedText.CreatedAt, loadedText.CopyCount,
                loadedText.Category, loadedText.IsFavorite, loadedText.IsSelected));
        // Preview gives the first non-empty line of the text.
        Assert.Equal("public class A", loadedText.Preview);
        var loadedImage = loaded[1];
        Assert.Equal(ClipKind.Image, loadedImage.Kind);
        Assert.Null(loadedImage.Text);
        Assert.Equal(Png, reopened.LoadImageBytes(loadedImage));

        reopened.DeleteImage(loadedImage);
        Assert.Null(reopened.LoadImageBytes(loadedImage));
        // A text clip has no ImageFile, so ImagePath is null and no file is read.
        Assert.Null(reopened.LoadImageBytes(loadedText));
    }

    [Fact]
    public async Task Missing_history_is_empty_and_unreadable_history_throws()
    {
        var store = new ClipStore();
        // No clips.json yet, so LoadAsync returns an empty list instead of throwing.
        Assert.Empty(await store.LoadAsync());

        Directory.CreateDirectory(store.RootPath);
        await File.WriteAllTextAsync(Path.Combine(store.RootPath, "clips.json"), "{ not json");
        // The broken JSON makes the deserializer throw, and ThrowsAnyAsync accepts any exception
        // type.
        await Assert.ThrowsAnyAsync<Exception>(() => store.LoadAsync());
    }

    [Fact]
    public async Task Changed_root_keeps_history_and_images_after_a_restart()
    {
        var store = new ClipStore();
        var image = new ClipItem { Kind = ClipKind.Image };
        await store.SaveImageAsync(image, Png);
        var clips = new[] { new ClipItem { Kind = ClipKind.Text, Text = "memo" }, image };
        await store.SaveAsync(clips);
        var target = Path.Combine(Folder, "chosen");

        // ChangeRootAsync copies the image into target\images, writes clips.json there and saves
        // target in storage-root.txt.
        await store.ChangeRootAsync(target, clips);

        var reopened = new ClipStore();
        // The new instance reads storage-root.txt. The saved path equals target because
        // Path.Combine leaves no trailing separator to trim.
        Assert.Equal(target, reopened.RootPath);
        var loaded = await reopened.LoadAsync();
        Assert.Equal(new[] { "memo", null }, loaded.Select(x => x.Text));
        Assert.Equal(Png, reopened.LoadImageBytes(loaded[1]));
    }
}
