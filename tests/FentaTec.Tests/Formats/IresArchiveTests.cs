/*
 * Writes an IRES archive with IresWriter, then reads it back with the in-memory IresArchive and
 * the streaming IresIndex. It also alters signature bytes to check that the IRES and ILSF readers
 * reject the file.
 */
using System.Text;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sound;

namespace FentaTec.Tests.Formats;

public class IresArchiveTests
{
    [Fact]
    public void WrittenArchiveReadsBackByNameAndByIndex()
    {
        byte[] mesh = [1, 2, 3, 4, 5, 6, 7];
        byte[] strings = Encoding.Latin1.GetBytes("hello\0");
        // One name uses backslashes and the other forward slashes, and the writer is asked to
        // align payloads to 16 bytes.
        byte[] archive = IresWriter.Write(
        [
            new IresWriter.Entry(@"models\crate.mef", IresEntryKind.Body, mesh),
            new IresWriter.Entry("text/strings.cst", IresEntryKind.ContextString, strings),
        ], alignment: 16);

        IresArchive read = IresArchive.Read(archive);

        Assert.Equal(2, read.Entries.Count);
        // Lookup ignores case and slash direction, and FindBody matches the bare file name to the
        // same entry.
        Assert.True(read.TryGetEntry(@"MODELS\CRATE.MEF", out IresEntry? byName));
        Assert.Equal(mesh, byName.Data.ToArray());
        Assert.Same(byName, read.FindBody("crate.mef"));
        Assert.Equal(IresEntryKind.ContextString, read.Entries[1].Kind);
        // The trailing NUL of the context string is not part of its text.
        Assert.Equal("hello", read.Entries[1].AsText());

        // The streaming index finds the same payloads without reading them.
        IReadOnlyList<IresIndex.Located> located = IresIndex.Read(new MemoryStream(archive));
        // The index reports names with forward slashes and gives each payload's offset and length
        // within the archive bytes.
        Assert.Equal(["models/crate.mef", "text/strings.cst"], located.Select(l => l.Name));
        IresIndex.Located body = located[0];
        Assert.Equal(0, body.Offset % 16);
        Assert.Equal(mesh, archive.AsSpan((int)body.Offset, body.Length).ToArray());
    }

    [Fact]
    public void BadSignaturesAreRejected()
    {
        byte[] archive = IresWriter.Write([new IresWriter.Entry("a", IresEntryKind.Body, new byte[] { 9 })]);

        byte[] notIlff = (byte[])archive.Clone();
        notIlff[0] = (byte)'X';
        Assert.Throws<IlffFormatException>(() => IresArchive.Read(notIlff));

        byte[] notIres = (byte[])archive.Clone();
        "OCEM"u8.CopyTo(notIres.AsSpan(16));
        Assert.Throws<IlffFormatException>(() => IresArchive.Read(notIres));
        Assert.Throws<IlffFormatException>(() => IresIndex.Read(new MemoryStream(notIres)));

        byte[] sound = IlsfWriter.WritePcm(new byte[4], 22050, 1, 16, streamed: false);
        sound[3] = (byte)'X';
        Assert.False(IlsfFile.IsIlsf(sound));
        Assert.Throws<IlsfFormatException>(() => IlsfFile.Read(sound));
    }
}
