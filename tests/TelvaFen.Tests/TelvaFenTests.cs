/*
 * xUnit tests that create INI files in a per-test temporary directory and check TelvaFen through
 * its public calls and the exact bytes or lines saved. They cover parsing, default values,
 * switching between files with and without EndingBufferFlash, deleting keys and sections, writing,
 * Shift-JIS under a Japanese culture, and flushing when an unreferenced instance is finalized.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using nsTelvaFen;
using Xunit;

namespace nsTelvaFen.Tests
{
    public class TelvaFenTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory, and
        /// Dispose removes it.
        /// </summary>
        private readonly string m_szDir = Directory.CreateTempSubdirectory("TelvaFen").FullName;

        public void Dispose()
        {
            Directory.Delete(m_szDir, true);
        }

        private string MakeFile(string szName, params string[] szLines)
        {
            string szPath = Path.Combine(m_szDir, szName);
            // With no lines no file is created, which gives a path to a missing file for the
            // failure cases and the new-file cases.
            if (szLines.Length > 0)
            {
                File.WriteAllLines(szPath, szLines);
            }
            return szPath;
        }

        [Fact]
        public void ReadINIFile_ParsesSectionsAndKeys()
        {
            // Traced: k0=before comes before any section and is dropped, "[ A ]" becomes A, a=b=c
            // splits at the first '=', lines starting with ';' or '#' and the empty key "=x" are
            // dropped, the second k wins, and " x = y " is trimmed. Each saved section ends with a
            // blank line.
            string szPath = MakeFile("a.ini", "k0=before", "[ A ]", "a=b=c", ";c=1", "#d=2", "=x", "k=1", "k=2", "[B]", " x = y ");
            TelvaFen t = new TelvaFen(szPath);

            Assert.True(t.ReadINIFile());
            Assert.True(t.WriteINIFile());
            Assert.Equal(new[] { "[A]", "a=b=c", "k=2", "", "[B]", "x=y", "" }, File.ReadAllLines(szPath));
        }

        [Fact]
        public void ReadINIFile_MissingFileFails()
        {
            TelvaFen t = new TelvaFen(MakeFile("missing.ini"));

            Assert.False(t.ReadINIFile());
            Assert.Equal("Cannot find local file.", t.ErrorMessage);
        }

        [Fact]
        public void GetPrivateProfileString_ValueOrDefault()
        {
            string szPath = MakeFile("a.ini", "[S]", "k=v");
            TelvaFen t = new TelvaFen();

            // Passing a path loads that file, and the calls below without a path still read S from
            // it.
            Assert.Equal("v", t.GetPrivateProfileString("S", "k", "d", szPath));
            // The default " d " comes back trimmed as "d".
            Assert.Equal("d", t.GetPrivateProfileString("S", "none", " d "));
            Assert.Equal("d", t.GetPrivateProfileString("None", "k", "d"));
            // A key that is only whitespace is treated as absent and returns the default.
            Assert.Equal("d", t.GetPrivateProfileString("S", " ", "d"));
            Assert.Equal("d", new TelvaFen().GetPrivateProfileString("S", "k", "d", MakeFile("missing.ini")));
        }

        [Theory]
        [InlineData(true, "2")]
        [InlineData(false, "1")]
        public void GetPrivateProfileString_SwitchFileFlushesOnlyWhenOn(bool blFlash, string szExpected)
        {
            string szOld = MakeFile("old.ini", "[S]", "k=1");
            string szNew = MakeFile("new.ini", "[T]", "x=y");
            TelvaFen t = new TelvaFen(szOld);
            // When the instance switches to another file, the true case saves the pending k=2 to
            // old.ini and the false case leaves the file at k=1.
            t.EndingBufferFlash = blFlash;

            Assert.True(t.WritePrivateProfileString("S", "k", "2"));
            Assert.Equal("y", t.GetPrivateProfileString("T", "x", "", szNew));
            Assert.Equal(szExpected, new TelvaFen(szOld).GetPrivateProfileString("S", "k", ""));
            // 変更のないファイルは切り替えで書き直さない
            Assert.Equal(szExpected, t.GetPrivateProfileString("S", "k", "", szOld));
            // new.ini has no trailing blank line, which WriteINIFile would add, so switching away
            // from it did not rewrite it.
            Assert.Equal(new[] { "[T]", "x=y" }, File.ReadAllLines(szNew));
        }

        [Fact]
        public void DeleteKeyAndSection()
        {
            string szPath = MakeFile("a.ini", "[S]", "k=1", "j=2", "[T]", "x=y");
            TelvaFen t = new TelvaFen(szPath);

            Assert.True(t.DeleteKey("S", "k"));
            // Once a key or section is gone, deleting it again returns false.
            Assert.False(t.DeleteKey("S", "k"));
            Assert.False(t.DeleteKey("None", "k"));
            Assert.True(t.DeleteSection("T"));
            Assert.False(t.DeleteSection("T"));
            Assert.True(t.WriteINIFile());
            Assert.Equal(new[] { "[S]", "j=2", "" }, File.ReadAllLines(szPath));

            // 別のファイル名を渡すとそのファイルから消す
            string szOther = MakeFile("b.ini", "[S]", "k=1", "[T]", "x=y");
            Assert.True(t.DeleteSection("T", szOther));
            Assert.True(t.DeleteKey("S", "j", szPath));
            Assert.True(t.WriteINIFile());
            // b.ini lost [T] although the last save targets szPath, so switching back to szPath
            // with the default settings wrote b.ini first.
            Assert.Equal(new[] { "[S]", "k=1", "" }, File.ReadAllLines(szOther));
            Assert.Equal(new[] { "[S]", "" }, File.ReadAllLines(szPath));
        }

        [Fact]
        public void WritePrivateProfileString_SavesAndReadsBack()
        {
            string szPath = MakeFile("new.ini");
            TelvaFen t = new TelvaFen(szPath);

            Assert.True(t.WritePrivateProfileString("S", "k", "v"));
            Assert.True(t.WritePrivateProfileString("S", "k", "w"));
            Assert.True(t.WritePrivateProfileString("T", "x", "y"));
            // An empty section or a whitespace key is rejected.
            Assert.False(t.WritePrivateProfileString("", "k", "v"));
            Assert.False(t.WritePrivateProfileString("S", " ", "v"));
            Assert.True(t.WriteINIFile());
            // The second write replaces k in place, and sections keep the order in which they were
            // first written.
            Assert.Equal(new[] { "[S]", "k=w", "", "[T]", "x=y", "" }, File.ReadAllLines(szPath));
            Assert.Equal("y", new TelvaFen(szPath).GetPrivateProfileString("T", "x", ""));

            // 別のファイル名を渡すとそのファイルに書く
            string szOther = MakeFile("other.ini");
            Assert.True(t.WritePrivateProfileString("O", "k", "v", szOther));
            Assert.True(t.WriteINIFile());
            Assert.Equal(new[] { "[O]", "k=v", "" }, File.ReadAllLines(szOther));
            Assert.Equal(new[] { "[S]", "k=w", "", "[T]", "x=y", "" }, File.ReadAllLines(szPath));

            // 読めない既存ファイルは失敗にし、上書きしない
            string szLocked = MakeFile("locked.ini", "[S]", "k=1");
            TelvaFen sLocked = new TelvaFen(szLocked);
            // FileShare.None makes the existing file unreadable, so the write fails instead of
            // starting from an empty buffer.
            using (new FileStream(szLocked, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(sLocked.WritePrivateProfileString("S", "j", "2"));
            }
            Assert.NotEqual("", sLocked.ErrorMessage);
            Assert.True(sLocked.WriteINIFile());
            // The file still has its original two lines without a trailing blank line, so the
            // later WriteINIFile did not overwrite it.
            Assert.Equal(new[] { "[S]", "k=1" }, File.ReadAllLines(szLocked));
        }

        [Fact]
        public void JapaneseCultureUsesShiftJis()
        {
            string szPath = MakeFile("ja.ini");
            CultureInfo sCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
                TelvaFen t = new TelvaFen(szPath);
                Assert.True(t.WritePrivateProfileString("設定", "名前", "値"));
                // 別カルチャのスレッド (ファイナライザーなど) から保存しても Shift-JIS のまま
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                Assert.True(t.WriteINIFile());

                Assert.Equal(Encoding.GetEncoding(932).GetBytes("[設定]" + Environment.NewLine + "名前=値" + Environment.NewLine + Environment.NewLine), File.ReadAllBytes(szPath));
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
                // The culture is set back to ja-JP so that the reading instance also decodes the
                // file as Shift-JIS.
                Assert.Equal("値", new TelvaFen(szPath).GetPrivateProfileString("設定", "名前", ""));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = sCulture;
            }
        }

        /// <summary>
        /// NoInlining keeps the instance local to this frame, so it is unreachable after the method
        /// returns and GC.Collect can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteAndDrop(string szPath, bool blFlash)
        {
            TelvaFen t = new TelvaFen(szPath);
            t.EndingBufferFlash = blFlash;
            t.WritePrivateProfileString("S", "k", "v");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReleaseFlushesOnlyWhenOn(bool blFlash)
        {
            string szPath = MakeFile("f.ini");

            WriteAndDrop(szPath, blFlash);
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // MakeFile created no file, so the file exists only if finalization saved the buffer.
            Assert.Equal(blFlash, File.Exists(szPath));
            if (blFlash)
            {
                Assert.Equal("v", new TelvaFen(szPath).GetPrivateProfileString("S", "k", ""));
            }
        }
    }
}
