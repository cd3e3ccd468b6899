// Tests of archiving a folder and extracting an archive through Archiver and the unlha32 stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using Lantevan.WinNcc.NativeInterop;
using Xunit;

namespace Lantevan.Integrity.NativeInterop.Tests
{
    public class ArchiverTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own tree under a new GUID-named temporary folder, so tests
        /// do not share files.
        /// </summary>
        private readonly string root_, source_, destination_;

        public ArchiverTests()
        {
            root_ = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            source_ = Path.Combine(root_, "source");
            destination_ = Path.Combine(root_, "destination");
            // The tree holds a nested file, an empty folder and a zero-byte file with no
            // extension, so a round trip checks that all three survive.
            Directory.CreateDirectory(Path.Combine(source_, "nested", "deeper"));
            Directory.CreateDirectory(Path.Combine(source_, "empty"));
            File.WriteAllText(Path.Combine(source_, "top.txt"), "top");
            File.WriteAllBytes(Path.Combine(source_, "nested", "deeper", "data.bin"), new byte[] { 0, 1, 2, 255 });
            File.WriteAllBytes(Path.Combine(source_, "nested", "none"), new byte[0]);
        }

        public void Dispose()
        {
            Directory.Delete(root_, true);
        }

        // Every folder and file under folder by relative path, with a file's bytes.
        private static SortedDictionary<string, byte[]> Snapshot(string folder)
        {
            var tree = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (string path in Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories))
            {
                // The key drops the root prefix but keeps the leading separator, so source_ plus
                // "\top.txt" becomes "\top.txt" in both snapshots; a folder maps to null, so empty
                // folders are compared too.
                tree[path.Substring(folder.Length)] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            return tree;
        }

        private void AssertRoundTrip(string archiveFilePath)
        {
            var expected = Snapshot(source_);
            string currentDirectory = Directory.GetCurrentDirectory();

            Archiver.Archive(source_, archiveFilePath);
            // After Archive returns, no entry whose name without extension parses as a GUID may
            // remain in the archive's folder.
            Assert.DoesNotContain(Directory.GetFileSystemEntries(Path.GetDirectoryName(archiveFilePath)),
                path => Guid.TryParse(Path.GetFileNameWithoutExtension(path), out _));
            Archiver.Extract(archiveFilePath, destination_);

            Assert.Equal(expected, Snapshot(destination_));
            // Archive and Extract together must leave the process's current directory as it was.
            Assert.Equal(currentDirectory, Directory.GetCurrentDirectory());
        }

        [Fact]
        public void ArchivedFolderIsExtractedUnchanged()
        {
            AssertRoundTrip(Path.Combine(root_, "archives", "folder.lzh"));
        }

        [Fact]
        public void ArchiveInsideTheSourceLeavesItsOwnCopyOut()
        {
            // The snapshot is taken before archiving, so the archive must not contain itself; on
            // the second call the first archive is already part of the source and must come back
            // as an ordinary file.
            AssertRoundTrip(Path.Combine(source_, "folder.lzh"));
            AssertRoundTrip(Path.Combine(source_, "nested", "folder.lzh"));
        }

        [Fact]
        public void AFolderTooDeepToCopyLeavesNothingBehind()
        {
            // The copy, made in the deepest folder, outgrows the system's path limit part way.
            string deep = source_;
            // Each pass adds a 250-character segment plus a separator until the path reaches 3000
            // characters; from a 60-character source that takes twelve passes, about 3072
            // characters.
            while (deep.Length < 3000)
            {
                deep = Path.Combine(deep, new string('d', 250));
            }
            Directory.CreateDirectory(deep);
            string currentDirectory = Directory.GetCurrentDirectory();

            // The failure must surface as an IOException and leave the deepest folder empty, with
            // the current directory unchanged.
            Assert.ThrowsAny<IOException>(() => Archiver.Archive(source_, Path.Combine(deep, "a.lzh")));
            Assert.Empty(Directory.GetFileSystemEntries(deep));
            Assert.Equal(currentDirectory, Directory.GetCurrentDirectory());
        }

        private static void AssertRejected(Action job, string paramName, int code)
        {
            var error = Assert.Throws<ArgumentException>(job);
            Assert.Equal(paramName, error.ParamName);
            // The message must begin with the explanation text for the given code.
            Assert.StartsWith(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(code), error.Message);
        }

        [Fact]
        public void MissingFoldersAndArchivesAreRejected()
        {
            AssertRejected(() => Archiver.Archive(Path.Combine(root_, "missing"), Path.Combine(root_, "a.lzh")), "sourceDirectoryPath", 8);
            // A trailing separator makes the archive path name a folder, and the error must name
            // archiveFilePath.
            AssertRejected(() => Archiver.Archive(source_, root_ + Path.DirectorySeparatorChar), "archiveFilePath", 0xb7);
            AssertRejected(() => Archiver.Extract(Path.Combine(root_, "missing.lzh"), root_), "archiveFilePath", 4);
        }

        [Fact]
        public void AFileThatIsNoArchiveFailsWithTheArchiversCode()
        {
            string bogus = Path.Combine(root_, "bogus.lzh");
            File.WriteAllText(bogus, "not an LHA archive");

            // Assert.Throws checks the exact type, so any subclass of Exception, ArgumentException
            // included, fails this test.
            var error = Assert.Throws<Exception>(() => Archiver.Extract(bogus, destination_));

            string explanation = VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(0x45);
            Assert.StartsWith(explanation, error.Message);
            // At least one digit from 1 to 9 must follow the explanation text.
            Assert.Matches("[1-9]", error.Message.Substring(explanation.Length));
            // The constructor never creates destination_, so this line also requires Extract to
            // leave that folder in place, with nothing in it.
            Assert.Empty(Directory.GetFileSystemEntries(destination_));
        }
    }
}
