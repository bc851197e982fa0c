/*
 * Holds an INI-style file in memory as a map from section name to a key/value map, filled by
 * ReadINIFile and written back whole by WriteINIFile. The Get, Write and Delete methods load the
 * target file on first use, switch targets when given a different file name, and mark the buffer
 * as modified. Nothing reaches disk until WriteINIFile runs, whether called directly, during a
 * file switch, or from the finalizer while EndingBufferFlash is on. The main shared state is the
 * target name, the loaded flag and the modified flag. Failures come back as false or the default
 * value, with the reason in ErrorMessage, which most methods clear on entry.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using nsTelvaFen.Properties;

namespace nsTelvaFen
{
    /// <summary>
    /// One instance buffers one file at a time; pointing an operation at another path either writes
    /// or drops the current edits before the new file is read.
    /// </summary>
    public class TelvaFen
    {
        #region メンバー変数
        /// <summary>
        /// Text of the last failure; filled from exception messages or from the two resource
        /// strings.
        /// </summary>
        private string m_szErrorMessage = "";
        /// <summary>
        /// Target path, or an empty string when none is set. The constructor and FileName setter
        /// store a full path, but the overloads taking a file name store the trimmed name as given,
        /// and file switches compare names as plain strings, so "a.ini" and its full path count as
        /// different targets.
        /// </summary>
        private string m_szFileName;
        /// <summary>
        /// Section name to key/value map. Both levels use the default string comparer, so "Main"
        /// and "main" are separate sections; WriteINIFile emits sections and keys in this map's
        /// enumeration order.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_dicRoot;
        /// <summary>
        /// True when the buffer stands for the current target, either read from it or started empty
        /// for a file that does not exist yet; the lazy load in the Get, Write and Delete methods
        /// keys off this flag.
        /// </summary>
        private bool m_blReadFile;
        /// <summary>
        /// Set by a successful WritePrivateProfileString and by deletions that remove something;
        /// cleared whenever the buffer is read, saved or started afresh.
        /// </summary>
        private bool m_blModify;
        /// <summary>
        /// Controls whether pending edits are written to the old file on a file switch and when the
        /// finalizer runs.
        /// </summary>
        private bool m_blEndingBufferFlash;
        /// <summary>
        /// When true, the next WritePrivateProfileString starts an empty buffer for the given file
        /// without reading it, then sets this back to false.
        /// </summary>
        private bool m_blNewFile;
        /// <summary>
        /// ReadINIFile and WriteINIFile both pick the encoding from this with the same test, so a
        /// file is read back in the encoding it was written with.
        /// </summary>
        private string m_szCultureName;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// Runs once before the type is first used, so every instance can ask for Shift-JIS.
        /// </summary>
        static TelvaFen()
        {
            // Shift-JIS (ja-JP) は CodePages プロバイダーの登録後にのみ使える
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        /// <summary>
        /// Starts with no target name; ReadINIFile reports Error_NotSetFilename until one is set
        /// through FileName, InitData or a file-name overload.
        /// </summary>
        public TelvaFen()
        {
            InitMember(null);
        }
        /// <summary>
        /// The name is turned into a full path, but the file is not read until the first operation
        /// needs it; if the path is invalid, InitMember catches the exception and the reason lands
        /// in ErrorMessage instead of the constructor throwing.
        /// </summary>
        public TelvaFen(string szFilename)
        {
            InitMember(szFilename);
        }
        #endregion

        #region デストラクタ
        /// <summary>
        /// Runs on the finalizer thread and writes the buffer only when flushing is on and the
        /// buffer is loaded and modified. A failed write leaves no trace and any exception is
        /// swallowed, so code that needs to know the file was saved should call WriteINIFile
        /// itself.
        /// </summary>
        ~TelvaFen()
        {
            try
            {
                if (m_blEndingBufferFlash == true)
                {
                    if (m_szFileName != null && m_blReadFile == true && m_blModify == true)
                    {
                        this.WriteINIFile();
                        m_blReadFile = false;
                        m_blModify = false;
                    }
                }
                m_dicRoot.Clear();
                m_dicRoot = null;
            }
            catch
            {
                // nop
            }
        }
        #endregion

        #region プロパティ
        /// <summary>
        /// Read after an operation returns false or the default value to find out why; rejections
        /// for empty arguments leave it empty.
        /// </summary>
        public string ErrorMessage
        {
            // [get]
            //   エラーメッセージを取得します

            get
            {
                return m_szErrorMessage;
            }
        }
        public string FileName
        {
            // [get]
            //   対象ファイル名を取得します
            // [set]
            //   対象ファイル名を設定します

            set
            {
                // Setting the name does not clear the loaded flag. If a buffer is loaded, it
                // stays; the next WriteINIFile saves it under the new path, and the one-argument
                // overloads keep using it without reading the new file.
                if (value == null)
                {
                    m_szFileName = "";
                }
                else
                {
                    // Path.GetFullPath throws on an invalid path, and this setter does not catch
                    // it, unlike the constructor.
                    m_szFileName = Path.GetFullPath(value);
                }
            }
            get
            {
                return m_szFileName;
            }
        }
        public bool EndingBufferFlash
        {
            // [set]
            //   バッファを最後にフラッシュさせるか
            //    INIファイルに変更をしているかどうか
            //     true  : オブジェクト解放時にバッファに変更があったらINIファイルに書き込む
            //     false : 変更されていたとしても書き込まない
            // [get]
            //   確認用の取得メソッド
            set
            {
                m_blEndingBufferFlash = value;
            }

            get
            {
                return m_blEndingBufferFlash;
            }

        }
        public bool NewFile
        {
            // [set] 新規ファイルであるかをセットする。WritePrivateProfileStringの処理内で利用する
            //         true  : 新規ファイル、初めてのKeyとValueの設定を行う
            //         false : 新規ファイルではない。
            // [get] 新規ファイルであるかを取得する

            set
            {
                m_blNewFile = value;
            }
            get
            {
                return m_blNewFile;
            }
        }
        #endregion

        #region プロパティに関するメソッド
        #region 旧互換用メソッド
        /// <summary>
        /// Re-initializes like a new instance: the buffer is emptied without writing pending edits,
        /// the loaded, modified and new-file flags are reset, flushing is switched back on and the
        /// culture is captured again.
        /// </summary>
        public bool InitData(string szFilename)
        {
            return InitMember(szFilename);
        }
        #endregion

        /// <summary>
        /// Returns false with the exception text when Path.GetFullPath throws; the steps after it
        /// then do not run, so the buffer and flags keep their earlier values.
        /// </summary>
        private bool InitMember(string szFilename)
        {
            bool blRet = false;

            this.ClearError();
            try
            {
                // A null or empty name stores an empty string, which later operations treat as no
                // file and reject.
                if (szFilename != null && szFilename.Length>0)
                {
                    m_szFileName = Path.GetFullPath(szFilename);
                }
                else
                {
                    m_szFileName = "";
                }
                // Emptying the map here means a re-init leaves no old sections behind.
                InitMemberDictionary();
                m_blReadFile = false;
                m_blModify = false;
                m_blEndingBufferFlash = true; // 使用者が触らない限りバッファフラッシュは有効
                m_blNewFile = false;
                // エンコードは作成したスレッドのカルチャで決める (ファイナライザーのスレッドで変わらないように)
                m_szCultureName = Thread.CurrentThread.CurrentCulture.Name;

                blRet = true;
            }
            catch (Exception e)
            {
                m_szErrorMessage = e.Message;
                blRet = false;
            }

            return blRet;
        }
        /// <summary>
        /// Allocates the map on the first call and afterwards empties the same instance in place,
        /// so every reset (re-init, read, new-file write) reuses one map object.
        /// </summary>
        private void InitMemberDictionary()
        {
            if (m_dicRoot == null)
            {
                m_dicRoot = new Dictionary<string, Dictionary<string, string>>();
            }
            else
            {
                m_dicRoot.Clear();
                GC.Collect();
            }
        }
        private void ChangeFile(string szFileName)
        {
            // [内容] 別のファイル名が指定されたら対象ファイルを切り替える
            //   EndingBufferFlash が有効で未保存の変更があれば、先に旧ファイルへ書き出す
            //   書き出せなかった時は切り替えずに例外で失敗を返す
            if (m_blReadFile == true && szFileName != m_szFileName)
            {
                // The name check is ordinal string equality against the stored target. When
                // flushing is off or nothing was changed, no write happens, and unsaved edits are
                // lost once the caller reads the new file.
                if (m_blEndingBufferFlash == true && m_blModify == true && this.WriteINIFile() == false)
                {
                    // Callers catch this, copy its message (the write's own failure text) into
                    // ErrorMessage and return false.
                    throw new IOException(m_szErrorMessage);
                }
                // Marking the buffer unloaded makes the caller's lazy-load branch read the new
                // file next.
                m_blReadFile = false;
            }
        }

        public void ClearError()
        {
            // [内容] エラーメッセージを消去する
            SetError("");
        }
        private void SetError(string szMessage)
        {
            // [内容] エラーメッセージをセットする
            m_szErrorMessage = szMessage;
        }

        #endregion

        #region INITファイルを読む
        /// <summary>
        /// Replaces the buffer with the parsed file. On success the buffer is marked loaded and
        /// unmodified; on any failure it is marked unloaded, so the next operation reads again.
        /// </summary>
        public bool ReadINIFile()
        {
            bool blRet = true;

            bool blRetFlag;
            string szLoadSection = "";
            string szLineStr, szKeyStr, szValueStr;
            int nPos;
            // Trimming removes any mix of spaces and brackets from both ends: "[PlayList] "
            // becomes "PlayList" and "[ Repeat ]" becomes "Repeat", while in "[A] ;x" only the
            // leading bracket goes, giving "A] ;x".
            string szTrimMin = " []";    // [xxxx] を (xxxx)にするときにTrimするコード群
            Dictionary<string, string> dicCopySection;
            Encoding sEncode;

            // The encoding is chosen from the culture of the thread that made this object, so
            // reading and writing on other threads keep it: ja-JP uses Shift-JIS, and every other
            // culture uses UTF-8.
            if (m_szCultureName == "ja-JP")
            {
                // Works because the static constructor registered the code-pages provider first.
                sEncode = Encoding.GetEncoding("shift-jis"); // 日本語シフトJIS固定
            }
            else
            {
                sEncode = Encoding.GetEncoding("utf-8"); // UTF-8
            }
            this.ClearError();
            try
            {
                // Checked before File.Exists, so an empty name gives Error_NotSetFilename rather
                // than Error_NotExistFile.
                if (m_szFileName != null && m_szFileName.Length > 0)
                {
                    // A missing file leaves the existing buffer untouched, since the map is only
                    // cleared once the file is known to exist.
                    if (false == File.Exists(m_szFileName))
                    {
                        blRet = false;
                        m_szErrorMessage = Resources.Error_NotExistFile;
                    }
                    else
                    {
                        try
                        {
                            // Cleared before opening, so a read error partway through leaves only
                            // the lines read so far.
                            InitMemberDictionary();
                            using (StreamReader sr = new StreamReader(m_szFileName, sEncode))
                            {
                                // With no current section, key lines above the first header are
                                // dropped.
                                szLoadSection = "";
                                while ((szLineStr = sr.ReadLine()) != null)
                                {
                                    if (szLineStr.Length > 0)
                                    {
                                        // Only a '[' in the very first column starts a header, and
                                        // ';' or '#' mark a comment only there too: " [Main]" is
                                        // treated as a key line and, lacking '=', ignored, while "
                                        // ;a=b" is read as key ";a".
                                        if (szLineStr[0] == '[')
                                        {
                                            // ex1: [PlayList]
                                            // ex2: [RepeatSettings]

                                            szLineStr = szLineStr.Trim(szTrimMin.ToCharArray());
                                            if (szLineStr == null)
                                            {
                                                szLineStr = "";
                                            }
                                            // A header that trims to nothing, such as "[]" or "[
                                            // ]", keeps the previous section current.
                                            if (szLineStr.Length > 0)
                                            {
                                                // 読み込むセクションへ変更
                                                szLoadSection = szLineStr;
                                            }
                                        }
                                        else if (szLineStr[0] != ';' && szLineStr[0] != '#' && szLoadSection.Length > 0)
                                        {
                                            // 、コメント行にはKeyもValueも無いので加工しない

                                            // "=" が無ければ加工しない
                                            nPos = szLineStr.IndexOf('=');
                                            // Needs '=' after at least one character, so "=x" and
                                            // lines without '=' are skipped. Splitting at the
                                            // first '=' turns "path=a=b" into key "path" and value
                                            // "a=b", and " x = 1 " into "x" and "1".
                                            if (nPos > 0)
                                            {
                                                szKeyStr = szLineStr.Substring(0, nPos);
                                                szValueStr = szLineStr.Substring(nPos + 1);
                                                if (szKeyStr == null)
                                                {
                                                    szKeyStr = "";
                                                }
                                                if (szValueStr == null)
                                                {
                                                    szValueStr = "";
                                                }

                                                szKeyStr = szKeyStr.Trim();
                                                szValueStr = szValueStr.Trim();
                                                // A key made only of spaces, as in "  =v", is
                                                // dropped after trimming.
                                                if (szKeyStr.Length > 0) // Key文字列が1以上なら加工する
                                                {
                                                    // A repeated key keeps the last value read, and a
                                                    // section header that appears twice merges both
                                                    // blocks into one section.
                                                    blRetFlag = m_dicRoot.TryGetValue(szLoadSection, out dicCopySection); // 対象セクションを取得
                                                    if (blRetFlag == true)
                                                    {
                                                        blRetFlag = dicCopySection.ContainsKey(szKeyStr);
                                                        if (blRetFlag == true)
                                                        {
                                                            dicCopySection[szKeyStr] = szValueStr;
                                                        }
                                                        else
                                                        {
                                                            dicCopySection.Add(szKeyStr, szValueStr);
                                                        }
                                                    }
                                                    else // 対象セクションが無い
                                                    {
                                                        dicCopySection = new Dictionary<string, string>();
                                                        dicCopySection.Add(szKeyStr, szValueStr);
                                                        m_dicRoot.Add(szLoadSection, dicCopySection);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                sr.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            // The buffer may hold part of the file here, but it is marked unloaded
                            // below.
                            blRet = false;
                            m_szErrorMessage = e.Message;
                        }
                    }
                }
                else
                {
                    blRet = false;
                    m_szErrorMessage = Resources.Error_NotSetFilename;
                }

            }
            catch (Exception e)
            {
                blRetFlag = false;
                m_szErrorMessage = e.Message;
            }

            // 戻り値の処理
            if (blRet == true)
            {
                m_blReadFile = true;
                m_blModify = false;
            }
            else
            {
                m_blReadFile = false;
            }

            return blRet;
        }
        #endregion

        #region INITファイルに書く
        /// <summary>
        /// Rewrites the whole file from the buffer. Comments, blank lines, spacing around '=' and
        /// the original order are not kept: each section is written as its header, then key=value
        /// lines, then one blank line. Success clears the modified flag; failure leaves it set, so
        /// a later flush tries again.
        /// </summary>
        public bool WriteINIFile()
        {
            bool blRet = true;
            int nLoop, nMaxLoop;
            string szSection;
            string szKey;
            string szValue;
            Dictionary<string, string> dicCopySection;
            Encoding sEncode;
            // Same test as ReadINIFile, so a file is written in the encoding it will be read back
            // with.
            if (m_szCultureName == "ja-JP")
            {
                sEncode = Encoding.GetEncoding("shift-jis"); // 日本語シフトJIS固定
            }
            else
            {
                sEncode = Encoding.GetEncoding("utf-8"); // UTF-8
            }
            this.ClearError();
            // When no buffer is loaded, this writes nothing, still returns true and clears the
            // modified flag, so an instance that never loaded a file does not truncate it.
            if (m_blReadFile == true)
            {
                if (m_szFileName != null && m_szFileName.Length > 0)
                {

                    try
                    {
                        // false opens the file for overwrite, dropping its old contents before the
                        // buffer is written.
                        using (StreamWriter sw = new StreamWriter(m_szFileName, false, sEncode))
                        {
                            string[] szKeys;
                            foreach (KeyValuePair<string, Dictionary<string, string>> pair1 in m_dicRoot)
                            {
                                szSection = pair1.Key;
                                dicCopySection = pair1.Value;

                                // A section whose keys were all deleted is still written, as a
                                // bare header followed by a blank line.
                                sw.WriteLine("[" + szSection + "]");

                                szKeys = new string[dicCopySection.Count];
                                dicCopySection.Keys.CopyTo(szKeys, 0);
                                for (nMaxLoop = szKeys.Length, nLoop = 0; nLoop < nMaxLoop; nLoop++)
                                {
                                    szKey = szKeys[nLoop];
                                    szValue = dicCopySection[szKey];
                                    // A null value, which WritePrivateProfileString accepts, is
                                    // written as "key=" because string concatenation treats null
                                    // as empty.
                                    sw.WriteLine(szKey + "=" + szValue);
                                }

                                // Irregular like a initial setup file
                                sw.WriteLine("");

                            }
                            sw.Flush();
                            sw.Close();
                        }

                    }
                    catch (Exception e)
                    {
                        blRet = false;
                        m_szErrorMessage = e.Message;
                    }
                }
                else
                {
                    blRet = false;
                    m_szErrorMessage = Resources.Error_NotSetFilename;
                }
            }

            // 戻り値の処理
            if (blRet == true)
            {
                m_blModify = false;
            }

            return blRet;

        }
        #endregion

        #region フローの変更を可能にしたAPI
        /// <summary>
        /// Passes the stored name, so it reads from whatever file the buffer currently belongs to,
        /// loading it first if needed.
        /// </summary>
        public string GetPrivateProfileString(string szSection, string szKey, string szDefault)
        {
            return GetPrivateProfileString(szSection, szKey, szDefault, m_szFileName);
        }
        /// <summary>
        /// Looks up a value in the buffer, loading or switching files first. An empty section, key
        /// or file name returns the default without touching the buffer. A missing file also
        /// returns the default with ErrorMessage left empty, because ReadINIFile is not called for
        /// it.
        /// </summary>
        public string GetPrivateProfileString(string szSection, string szKey, string szDefault, string szFileName)
        {
            // Used as a flag through the method: null means give back the default, and any other
            // value means keep going; the real result is assigned only at the end.
            string szRetStr = "";
            bool blRetFlag = true;
            Dictionary<string, string> dicCopySection;

            this.ClearError();
            if (szSection == null)
            {
                szSection = "";
            }
            if (szKey == null)
            {
                szKey = "";
            }
            if (szDefault == null)
            {
                szDefault = "";
            }
            if (szFileName == null)
            {
                szFileName = "";
            }
            szSection = szSection.Trim();
            szKey = szKey.Trim();
            // Trimmed like the other arguments, so a default of " 5 " comes back as "5".
            szDefault = szDefault.Trim();
            szFileName = szFileName.Trim();
            if (szSection.Length == 0 || szKey.Length == 0 || szFileName.Length == 0)
            {
                // 加工の必要なし
                szRetStr = null;
            }

            if (szRetStr != null)
            {
                // 加工する
                try
                {
                    if (m_blReadFile == false)
                    {
                        if (szFileName == null || szFileName.Length < 1)
                        {
                            szRetStr = null;
                        }
                        if (File.Exists(szFileName) == false)
                        {
                            szRetStr = null;
                        }

                        if (szRetStr != null)
                        {
                            // Stores the name as passed rather than as a full path.
                            m_szFileName = szFileName;
                            blRetFlag = this.ReadINIFile();
                            if (blRetFlag == false)
                            {
                                szRetStr = null;
                            }
                        }
                    }
                    else
                    {
                        // A different file name counts as a switch of target. Unsaved edits to the
                        // old file are written out first when EndingBufferFlash is on, then the
                        // buffer is replaced by the new file's contents. If that write fails, the
                        // old file stays the target and the default is returned with the error.
                        // When EndingBufferFlash is off, pending edits to the old file are dropped.
                        if (szFileName != null && szFileName != m_szFileName)
                        {
                            if (m_blEndingBufferFlash == true && m_blModify == true)
                            {
                                blRetFlag = this.WriteINIFile();
                            }
                            if (blRetFlag == true)
                            {
                                m_szFileName = szFileName;
                                blRetFlag = this.ReadINIFile();
                            }
                            if (blRetFlag == false)
                            {
                                szRetStr = null;
                            }
                        }
                    }
                }
                catch
                {
                    szRetStr = null;
                }
            }

            // 加工する
            if (szRetStr != null)
            {
                try
                {
                    string szRetLine;
                    // Lookups are exact and case-sensitive. A key stored through
                    // WritePrivateProfileString with a null value returns null here rather than
                    // the default, until the file is saved and read again.
                    blRetFlag = m_dicRoot.TryGetValue(szSection, out dicCopySection); // 対象セクションを取得
                    if (blRetFlag == true)
                    {
                        // セクションがあるので、キーを探す
                        blRetFlag = dicCopySection.TryGetValue(szKey, out szRetLine);
                        if (blRetFlag == true)
                        {
                            // キーがあった
                            szRetStr = szRetLine;
                        }
                        else
                        {
                            // キーがない→標準の値を返す
                            szRetStr = szDefault;
                        }
                    }
                    else // 対象セクションが無い
                    {
                        // セクションがない→有効な値が見つらなかったので、標準の値を返す
                        szRetStr = szDefault;
                    }
                }
                catch (Exception e)
                {
                    szRetStr = szDefault;
                    m_szErrorMessage = e.Message;
                }
            }
            else
            {
                // 標準の値を返す
                szRetStr = szDefault;
            }
            return szRetStr;
        }
        #endregion

        #region フローの変更を可能にしたAPI
        /// <summary>
        /// Writes to the current target file.
        /// </summary>
        public bool WritePrivateProfileString(string szSection, string szKey, string szString)
        {
            return WritePrivateProfileString(szSection, szKey, szString, m_szFileName);
        }
        /// <summary>
        /// Sets a value in the buffer only; the disk changes when WriteINIFile runs or a flush
        /// happens. Section, key and file name are trimmed and must be non-empty, but the value is
        /// stored as given, spaces and null included. Returns true and marks the buffer modified on
        /// success, even when the value is unchanged.
        /// </summary>
        public bool WritePrivateProfileString(string szSection, string szKey, string szValue, string szFileName)
        {
            bool blRet = true;
            bool blRetFlag;
            Dictionary<string, string> dicCopySection;

            this.ClearError();
            if (szSection == null)
            {
                szSection = "";
            }
            if (szKey == null)
            {
                szKey = "";
            }
            if (szFileName == null)
            {
                szFileName = "";
            }
            try
            {
                szSection = szSection.Trim();
                szKey = szKey.Trim();
                szFileName = szFileName.Trim();
                // Rejections for empty arguments return false with ErrorMessage left empty.
                if (szFileName.Length == 0)
                {
                    blRet = false;
                }
                else if (szSection.Length == 0 || szKey.Length == 0)
                {
                    blRet = false;
                }
                else
                {
                    // 一応ファイルの更新を確認する            
                    if (m_blNewFile == false)
                    {
                        // 別のファイル名ならそちらへ切り替える
                        this.ChangeFile(szFileName);
                        // Reached both on first use and after ChangeFile switched away from
                        // another file.
                        if (m_blReadFile == false)
                        {
                            m_szFileName = szFileName;
                            // A missing file is not an error here. The buffer is reset to empty and
                            // marked as loaded, so the write creates the file's contents from
                            // scratch when it is saved. An existing file that cannot be read fails.
                            blRetFlag = this.ReadINIFile();
                            if (blRetFlag == false)
                            {
                                if (File.Exists(m_szFileName) == true)
                                {
                                    throw new IOException(m_szErrorMessage);
                                }
                                // 自動新規追加
                                this.InitMemberDictionary();
                                // After this path, ErrorMessage still holds the not-found text
                                // from ReadINIFile, even though the write goes on to succeed.
                                m_blReadFile = true;
                                m_blModify = false;
                            }
                        }
                    }
                    else
                    {
                        // 自動新規追加
                        m_szFileName = szFileName;
                        // The previous buffer is dropped without being written, whatever
                        // EndingBufferFlash says, and the file on disk is not read, so saving
                        // replaces its contents with only what is written from here on.
                        this.InitMemberDictionary();
                        m_blReadFile = true;
                        m_blModify = false;
                        // Cleared so that only the first write after NewFile is set skips the
                        // read.
                        m_blNewFile = false;
                    }

                    // Keyの登録か変更

                    blRetFlag = m_dicRoot.TryGetValue(szSection, out dicCopySection); // 対象セクションを取得
                    // A new section or key is created on demand; an existing key is overwritten.
                    if (blRetFlag == true)
                    {
                        blRetFlag = dicCopySection.ContainsKey(szKey);
                        if (blRetFlag == true)
                        {
                            dicCopySection[szKey] = szValue;
                        }
                        else
                        {
                            dicCopySection.Add(szKey, szValue);
                        }
                    }
                    else // 対象セクションが無ければ新規にセクションを作って入れる
                    {
                        dicCopySection = new Dictionary<string, string>();
                        dicCopySection.Add(szKey, szValue);
                        m_dicRoot.Add(szSection, dicCopySection);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from ChangeFile, or a failed read of an existing file, end up here,
                // leaving the modified flag as it was.
                blRet = false;
                m_szErrorMessage = e.Message;
            }

            // 戻り値の処理
            if (blRet == true)
            {
                m_blModify = true; // ファイル編集をマーキングする
            }

            return blRet;

        }
        #endregion


        #region キーの消去
        public bool DeleteKey(string szSection, string szKey)
        {
            return DeleteKey(szSection, szKey, m_szFileName);
        }
        /// <summary>
        /// Removes one key from the buffer, loading or switching files first. Section and key are
        /// used as given, without trimming. Returns true when the key was removed, and false when
        /// the file name is empty, the section or key is absent, or an error occurs. An empty
        /// section name returns true without loading anything.
        /// </summary>
        public bool DeleteKey(string szSection, string szKey, string szFileName)
        {
            bool blRet = true;
            Dictionary<string, string> dicCopySection;

            this.ClearError();
            if (szSection == null)
            {
                szSection = "";
            }
            if (szKey == null)
            {
                szKey = "";
            }
            if (szFileName == null)
            {
                szFileName = "";
            }
            try
            {
                // Not trimmed here, so a name made only of spaces passes this check.
                if (szFileName.Length == 0)
                {
                    blRet = false;
                }
                else if (szSection.Length == 0)
                {
                    // nop セクションがないので無視する
                }
                else
                {
                    // 別のファイル名ならそちらへ切り替える
                    this.ChangeFile(szFileName);
                    // ファイルがロードされていなかったらロードする
                    if (m_blReadFile == false)
                    {
                        m_szFileName = szFileName;
                        blRet = this.ReadINIFile();
                        if (blRet == false)
                        {
                            if (File.Exists(m_szFileName) == true)
                            {
                                // 読めない既存ファイルを空のバッファで上書きしない
                                throw new IOException(m_szErrorMessage);
                            }
                            // 自動新規追加
                            this.InitMemberDictionary();
                            m_blReadFile = true;
                            m_blModify = false;
                        }
                    }

                    // With an empty key nothing is removed, and the return value is whatever the
                    // load step left: true for a loaded file, false when the file did not exist.
                    if (szKey.Length == 0)
                    {
                        // nop キーの指定がないので無視する
                    }
                    else
                    {
                        blRet = m_dicRoot.TryGetValue(szSection, out dicCopySection); // 対象セクションを取得
                        if (blRet == true)
                        {
                            blRet = dicCopySection.ContainsKey(szKey);
                            if (blRet == true)
                            {
                                // Removing the last key leaves the section in place, so it is
                                // saved as an empty header.
                                dicCopySection.Remove(szKey);
                                m_blModify = true; // ファイル編集をマーキングする
                            }
                        }
                        else
                        {
                            // nop セクションがない
                        }
                    }
                }
            }
            catch (Exception e)
            {
                blRet = false;
                m_szErrorMessage = e.Message;
            }
            return blRet;
        }

        #endregion

        #region セクションの消去
        /// <summary>
        /// Removes a section from the current target file.
        /// </summary>
        public bool DeleteSection(string szSection)
        {
            return DeleteSection(szSection, m_szFileName);
        }
        /// <summary>
        /// Removes a whole section from the buffer after the same load-or-switch step as DeleteKey.
        /// Returns true when the section existed, and false when it did not, when the file name is
        /// empty, or on error. An empty section name returns true without loading. The name is
        /// matched exactly, without trimming.
        /// </summary>
        public bool DeleteSection(string szSection, string szFileName)
        {
            bool blRet = true;

            this.ClearError();
            if (szSection == null)
            {
                szSection = "";
            }
            if (szFileName == null)
            {
                szFileName = "";
            }
            try
            {
                if (szFileName.Length == 0)
                {
                    blRet = false;
                }
                else if (szSection.Length == 0)
                {
                    // nop セクションの指定がないので無視する
                }
                else
                {
                    // 別のファイル名ならそちらへ切り替える
                    this.ChangeFile(szFileName);
                    // ファイルがロードされていなかったらロードする
                    if (m_blReadFile == false)
                    {
                        m_szFileName = szFileName;
                        blRet = this.ReadINIFile();
                        if (blRet == false)
                        {
                            if (File.Exists(m_szFileName) == true)
                            {
                                // 読めない既存ファイルを空のバッファで上書きしない
                                throw new IOException(m_szErrorMessage);
                            }
                            // 自動新規追加
                            this.InitMemberDictionary();
                            m_blReadFile = true;
                            m_blModify = false;
                        }
                    }

                    // Unlike DeleteKey, the return value here depends only on whether the section
                    // existed, not on how the load went.
                    blRet = m_dicRoot.ContainsKey(szSection);
                    if (blRet == true)
                    {
                        m_dicRoot.Remove(szSection);
                        m_blModify = true; // ファイル編集をマーキングする
                    }
                    else
                    {
                        // nop セクションがない
                    }
                }
            }
            catch (Exception e)
            {
                blRet = false;
                m_szErrorMessage = e.Message;
            }
            return blRet;
        }
        #endregion
    }
}
