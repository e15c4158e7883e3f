/*
 * These tests run LocalRegiser.DoRegisterModule against ini files beside the test binary and a
 * binary record under the current user's CLSID key. They then read the record back at fixed field
 * offsets. Each test writes LiveUpdate.ini first, and sometimes prereginfo.ini or a prepared
 * record. Dispose removes all files and the key tree, so every test starts from nothing. One test
 * round-trips IniFile on its own file.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Syromex.LocalRegister.Tests
{
    // The program's state is static and its files lie beside it: xunit.runner.json runs these one at a time.
    public class LocalRegisterTests : IDisposable
    {
        /// <summary>
        /// The same ProID goes into LiveUpdate.ini and into KeyName, so Record() looks where the
        /// program writes.
        /// </summary>
        private const string ProID = "{0F1E2D3C-4B5A-4968-8776-A5B4C3D2E1F0}";
        private const string KeyName = @"Software\Classes\CLSID\" + ProID;
        private const string SystemPair = "[System]\nProID=" + ProID + "\nValue1=1000003\nValue2=65537\n";
        /// <summary>
        /// Used only as a code the tests expect not to verify. At 32 characters it fits well inside
        /// a 100-byte slot.
        /// </summary>
        private const string WrongCode = "0123456789ABCDEF0123456789ABCDEF";

        // Offsets of the RegInfo fields in the stored record, as Marshal lays it out.
        private const int RegCodeAt = 200, EmailAt = 300, LicenseTypeAt = 616, RecordSize = 648;

        private static string Beside(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        private static void Write(string name, string text)
        {
            File.WriteAllText(Beside(name), text);
        }

        /// <summary>
        /// Gives null when the Info key is absent, and also when Data is not binary, because "as
        /// byte[]" turns any other kind into null. The proID parameter lets a test look under an id
        /// other than the fixed one.
        /// </summary>
        private static byte[] Record(string proID = ProID)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + proID + @"\Info"))
            {
                return key == null ? null : key.GetValue("Data") as byte[];
            }
        }

        /// <summary>
        /// CreateSubKey builds the whole path when it is missing, so a record can be planted before
        /// the program has ever run.
        /// </summary>
        private static void Store(byte[] data)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyName + @"\Info"))
            {
                key.SetValue("Data", data, RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// Reads a 100-byte slot and cuts it at the first NUL. For example, "abc" followed by 97
        /// zero bytes gives "abc", and an all-zero slot gives "".
        /// </summary>
        private static string Field(byte[] record, int offset)
        {
            return Encoding.ASCII.GetString(record, offset, 100).Split('\0')[0];
        }

        /// <summary>
        /// Clears the whole slot first, so a shorter value leaves no tail of the old one. ASCII
        /// writes one byte per character.
        /// </summary>
        private static void SetField(byte[] record, int offset, string value)
        {
            Array.Clear(record, offset, 100);
            Encoding.ASCII.GetBytes(value, 0, value.Length, record, offset);
        }

        // A record as the program writes it, with a stored Email and a code that does not verify.
        private static byte[] StoredRecordWithWrongCode()
        {
            // Lets the program write a full-size record first, so the edited copy keeps its
            // layout. The caller must already have written LiveUpdate.ini.
            LocalRegiser.DoRegisterModule();
            byte[] record = Record();
            SetField(record, RegCodeAt, WrongCode);
            SetField(record, EmailAt, "someone@example.com");
            return record;
        }

        public void Dispose()
        {
            foreach (string name in new[] { "LiveUpdate.ini", "prereginfo.ini", "reginfo.ini", "own.ini" })
            {
                File.Delete(Beside(name));
            }
            // Passing false stops Dispose from throwing for tests that never created the key.
            // File.Delete does not throw for absent files.
            Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
        }

        [Fact]
        public void PreRegisterWithWrongCodeKeepsOnlyTheUnregisteredRecord()
        {
            Write("LiveUpdate.ini", SystemPair);
            Write("prereginfo.ini", "[PreReginfo]\nEmail=someone@example.com\nCode=" + WrongCode + "\n");

            LocalRegiser.DoRegisterModule();

            Assert.False(File.Exists(Beside("reginfo.ini")));
            Assert.False(File.Exists(Beside("prereginfo.ini")));
            byte[] record = Record();
            Assert.Equal(RecordSize, record.Length);
            Assert.Equal("", Field(record, RegCodeAt));
            Assert.Equal(0, BitConverter.ToInt32(record, LicenseTypeAt));
        }

        [Fact]
        public void RecheckDoesNotTakeAStoredCodeThatDoesNotVerify()
        {
            Write("LiveUpdate.ini", SystemPair);
            // Plants a record whose code fails. The program must neither accept it nor write
            // reginfo.ini.
            Store(StoredRecordWithWrongCode());

            LocalRegiser.DoRegisterModule();

            Assert.False(File.Exists(Beside("reginfo.ini")));
            // The stored code stays in place unchanged, even though it is not taken.
            Assert.Equal(WrongCode, Field(Record(), RegCodeAt));
        }

        [Fact]
        public void UnRegisterClearsTheStoredCodeWithoutUsingEmailOrCode()
        {
            Write("LiveUpdate.ini", SystemPair);
            Store(StoredRecordWithWrongCode());
            // The Email here differs from the stored one. The assertions show that UnRegister
            // ignores both Email and Code from this file.
            Write("prereginfo.ini", "[PreReginfo]\nUnRegister=1\nEmail=other@example.com\nCode=" + WrongCode + "\n");

            LocalRegiser.DoRegisterModule();

            Assert.False(File.Exists(Beside("prereginfo.ini")));
            Assert.False(File.Exists(Beside("reginfo.ini")));
            byte[] record = Record();
            Assert.Equal("", Field(record, RegCodeAt));
            Assert.Equal("someone@example.com", Field(record, EmailAt));
        }

        [Fact]
        public void IniFileReadsBackWhatItWrote()
        {
            var ini = new IniFile(Beside("own.ini"));

            ini.IniWriteValue("Section", "Count", "42");

            Assert.Equal("42", ini.IniReadValue("Section", "Count"));
            Assert.Equal(42, ini.IniReadValue("Section", "Count", 0));
            // IniReadValues returns raw bytes, so the test cuts them at the first NUL before
            // comparing.
            Assert.Equal("42", Encoding.ASCII.GetString(ini.IniReadValues("Section", "Count")).Split('\0')[0]);
            Assert.Equal("fallback", ini.IniReadValue("Section", "Missing", "fallback"));
            Assert.Equal(7, ini.IniReadValue("Section", "Missing", 7));
        }

        [Fact]
        public void AGroupPairIsUsedInsteadOfTheSystemPair()
        {
            // The System pair is no number: the System path would stop at it and write no record.
            Write("LiveUpdate.ini", "[System]\nProID=" + ProID + "\nValue1=none\nValue2=none\n[Group2]\nValue1=1000003\nValue2=65537\n");

            LocalRegiser.DoRegisterModule();

            Assert.Equal(RecordSize, Record().Length);
        }

        [Theory]
        [InlineData("", WrongCode)]
        [InlineData("someone@example.com", "")]
        public void AnEmptyEmailOrCodeIsNoAttempt(string email, string code)
        {
            Write("LiveUpdate.ini", SystemPair);
            // This first call creates the record, so the timed call differs only by the prereginfo
            // file.
            LocalRegiser.DoRegisterModule();
            Write("prereginfo.ini", "[PreReginfo]\nEmail=" + email + "\nCode=" + code + "\n");

            // A code that is tried is checked no sooner than a second after the call.
            var clock = Stopwatch.StartNew();
            LocalRegiser.DoRegisterModule();

            // 900 ms stays below the one-second delay a tried code incurs, so a pass shows that no
            // check ran.
            Assert.True(clock.ElapsedMilliseconds < 900, clock.ElapsedMilliseconds + " ms");
            Assert.False(File.Exists(Beside("prereginfo.ini")));
            Assert.False(File.Exists(Beside("reginfo.ini")));
        }

        [Theory]
        [InlineData("{not-a-guid}")]
        [InlineData("{0F1E2D3C-4B5A-4968-8776-A5B4C3D2E1FG}")]
        public void AProIDThatIsNoGuidWritesNoRecord(string proID)
        {
            Write("LiveUpdate.ini", "[System]\nProID=" + proID + "\nValue1=1000003\nValue2=65537\n");
            Write("prereginfo.ini", "[PreReginfo]\nEmail=someone@example.com\nCode=" + WrongCode + "\n");

            LocalRegiser.DoRegisterModule();

            // No record appears under either the bad id or the fixed ProID, yet prereginfo.ini is
            // still consumed.
            Assert.Null(Record(proID));
            Assert.Null(Record());
            Assert.False(File.Exists(Beside("prereginfo.ini")));
        }

        [Fact]
        public void AStoredRecordOfAnotherLicenceTypeOrUnreadableIsResetToUnregistered()
        {
            Write("LiveUpdate.ini", SystemPair);
            byte[] record = StoredRecordWithWrongCode();
            // Licence type 1 is not kept: the program resets the record to an empty code and type
            // 0.
            BitConverter.GetBytes(1).CopyTo(record, LicenseTypeAt);
            Store(record);

            LocalRegiser.DoRegisterModule();

            record = Record();
            Assert.Equal("", Field(record, RegCodeAt));
            Assert.Equal(0, BitConverter.ToInt32(record, LicenseTypeAt));

            // A 10-byte Data value is too short to be a record. The next call must replace it with
            // a full-size one.
            Store(new byte[10]);

            LocalRegiser.DoRegisterModule();

            Assert.Equal(RecordSize, Record().Length);
        }
    }
}
