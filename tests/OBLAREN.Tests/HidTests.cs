/*
 * Runs NFCReader against the PC/SC reader names and against an empty PCSC_READERS, checking which
 * failures come back as return values and which as exceptions. Each test places or removes the tag
 * through Tag before opening a reader. The one test that clears PCSC_READERS restores it in
 * finally, so later tests still see their readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace OBLAREN.Tests
{
    /// <summary>
    /// The OMNIKEY reader over PC/SC: the reader list, the choice of reader, no tag and logging.
    /// </summary>
    public class HidTests
    {
        // The PC/SC stand-in reads PCSC_READERS with the C library's getenv.
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void ListsNoReaderWhenNoneIsAttached()
        {
            string readers = Environment.GetEnvironmentVariable("PCSC_READERS");
            // setenv is used because a change through Environment.SetEnvironmentVariable stays in
            // .NET's own copy on Unix and would not reach getenv.
            setenv("PCSC_READERS", "", 1);
            try
            {
                Assert.Empty(NFCReader.GetAvailableReaders());
                // With no readers, the combined call reports -1 rather than throwing.
                Assert.Equal(-1, new NFCReader("").ConnectReaderDoInventory());
            }
            finally
            {
                setenv("PCSC_READERS", readers, 1);
            }
        }

        [Fact]
        public void EmptyNameSelectsTheFirstReader()
        {
            NFCReader reader = JobTests.Connect("");
            Assert.Equal(JobTests.Omnikey, reader.ReaderName);
            Assert.Equal(Tag.Uid, reader.TagSerialNumber);
        }

        [Fact]
        public void ReaderNotAttachedDoesNotConnect()
        {
            Tag.Write();
            // A name not in the list throws from ConnectReader, whereas the combined call reports
            // failures as -1.
            Assert.Throws<Exception>(() => new NFCReader("OMNIKEY 5022 CL 9").ConnectReader());
        }

        [Fact]
        public void FindsNoTagWhenNoneLies()
        {
            Tag.Remove();
            Assert.Equal(-1, new NFCReader(JobTests.Omnikey).ConnectReaderDoInventory());

            NFCReader reader = new NFCReader(JobTests.Omnikey);
            Assert.Equal(0, reader.ConnectReader());
            Assert.Throws<Exception>(() => reader.Inventory());
            // A second Inventory throws again, and the same connected reader then finds the tag
            // once it is written, so a failed inventory needs no reconnect.
            Assert.Throws<Exception>(() => reader.Inventory());

            Tag.Write();
            Assert.Equal(0, reader.Inventory());
            Assert.Equal(Tag.Uid, reader.TagSerialNumber);
        }

        [Fact]
        public void InventoryAfterDisconnectFindsTheTag()
        {
            NFCReader reader = JobTests.Connect(JobTests.Omnikey);
            Assert.Equal(0, reader.DisconnectReader());
            // Inventory after DisconnectReader still returns 0 with the tag's serial number,
            // without a new ConnectReader.
            Assert.Equal(0, reader.Inventory());
            Assert.Equal(Tag.Uid, reader.TagSerialNumber);
        }

        [Fact]
        public void LogsFailuresOnlyWhenEnabled()
        {
            Tag.Remove();
            // Deleting first keeps a log left by an earlier run from passing the check below.
            File.Delete("FailureLog.txt");
            NFCReader reader = new NFCReader(JobTests.Omnikey);
            Assert.Equal(-1, reader.ConnectReaderDoInventory());
            Assert.False(File.Exists("FailureLog.txt"));

            reader.EnableLogging = true;
            Assert.True(reader.EnableLogging);
            Assert.Equal(-1, reader.ConnectReaderDoInventory());
            Assert.Contains("Connect Card Error: 80100069", File.ReadAllText("FailureLog.txt"));
        }
    }
}
