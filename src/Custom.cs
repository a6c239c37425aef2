/*
 * Stores an encrypted keyword and a default configuration file in the install directory as a setup
 * custom action, and removes them on uninstall. Install checks the keyWord parameter with
 * Util.CheckInputData, then MakeTcmsData encrypts it through EncodeDES into a hidden tcmsdata file
 * before MakeIni writes conf.ini. EncodeDES builds both its Triple DES key and IV from one
 * password with ResizeBytesArray. Uninstall deletes matching files only for a plain removal, not
 * during an upgrade or for two listed versions.
 */
using System.Windows.Forms;

using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic;

namespace TCMS_Client
{
    [RunInstaller(true)]
    public class Custom : Installer
    {
        public Custom() : base()
        {
            this.InitializeComponent();
        }

        //インストーラは自動的にInstallメソッドをオーバーライドします。
        public override void Install(IDictionary stateSaver)
        {
            string keyWord = Context.Parameters["keyWord"];
            Util util = new Util();
            if (!util.CheckInputData(ref keyWord))
            {
                string errMsg = "キーワードが不正です。\r\nキーワードは半角英数字4文字以上、20文字以内です。";
                OperatingSystem osInfo = System.Environment.OSVersion;
                // The message box appears only on Windows NT 6.0, but on every platform the
                // exception that follows makes the install fail before any file is written.
                if (osInfo.Platform == PlatformID.Win32NT && osInfo.Version.Major == 6 && osInfo.Version.Minor == 0)
                {
                    MessageBox.Show(errMsg, "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                throw new System.ApplicationException(errMsg);
            }
            string desPassword = "DES_PASSWORD_PLACEHOLDER";
            string installDir = Context.Parameters["installDir"];
            this.MakeTcmsData(installDir, keyWord, desPassword);
            this.MakeIni(installDir);
        }

        //インストーラは自動的にアンインストールメソッドをオーバーライドします。
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                //アンインストール前バージョンの判定に使用する（アップグレードしたらアップグレードされる前の古いの製品コードが渡される）
                string upgradingProductCode = Context.Parameters["pUpgradingProductcode"];
                //アンインストールするものが3.3.0000, 3.3.0101の場合、以下の処理を行わない
                string installVersion = Context.Parameters["pVersion"];
                // An uninstall of either of these versions returns here and leaves every file in
                // place.
                if (installVersion == "3.3.0000" || installVersion == "3.3.0101")
                {
                    return;
                }

                // An empty upgrading product code means a plain removal; during an upgrade the
                // deletion step is skipped and the files stay.
                if (string.IsNullOrEmpty(upgradingProductCode))
                {
                    //アンインストールするとき
                    string installDir = Context.Parameters["installDir"];
                    if (System.IO.Directory.Exists(installDir))
                    {
                        string[] files = System.IO.Directory.GetFiles(installDir);
                        for (int i = 0; i < files.Length; i++)
                        {
                            // This is a substring test on the full path, so a file such as
                            // conf.ini.bak also matches.
                            if (files[i].IndexOf("tcmsdata") > -1 || files[i].IndexOf("conf.ini") > -1 || files[i].IndexOf("err.log") > -1 || files[i].IndexOf("send_data.htm") > -1 || files[i].IndexOf("Uninstall.vbs") > -1)
                            {
                                // Resetting attributes to Archive clears the Hidden flag set by
                                // MakeTcmsData and any ReadOnly flag, which would make File.Delete
                                // throw.
                                System.IO.File.SetAttributes(files[i], System.IO.FileAttributes.Archive);
                                System.IO.File.Delete(files[i]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void MakeTcmsData(string installDir, string keyWord, string desPassword)
        {
            string fileName = "tcmsdata";
            string pathToCreate = Path.Combine(installDir, fileName);
            try
            {
                // OpenWrite does not truncate, so without this delete the seek to the end would
                // append a second line after the old content.
                if (File.Exists(pathToCreate))
                {
                    File.Delete(pathToCreate);
                }
                //ストリームを開く
                FileStream fs = File.OpenWrite(pathToCreate);
                //ライタに関連づける
                StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                //ファイルの末尾にシークする
                sw.BaseStream.Seek(0, SeekOrigin.End);
                // The file holds a single line, the Base64 ciphertext, written as UTF-16
                // little-endian.
                sw.WriteLine(EncodeDES(keyWord, desPassword));
                sw.Flush();
                //ファイルを閉じる
                sw.Close();
                fs.Close();
                //ファイルを隠し属性とする
                File.SetAttributes(pathToCreate, FileAttributes.Hidden);
            }
            catch (Exception ex)
            {
                // Shows the error to the user, then rethrows so the install fails.
                Interaction.MsgBox("In exception handler: " + ex.Message, MsgBoxStyle.OkOnly);
                throw ex;
            }
        }

        /// <summary>
        /// Encrypts the keyword's UTF-16 bytes with Triple DES in the provider's default CBC mode
        /// with PKCS7 padding. For example, a 4-character keyword gives 8 bytes, padded to 16,
        /// which become 24 Base64 characters; a 20-character keyword gives 40 bytes, padded to 48,
        /// which become 64 characters.
        /// </summary>
        private string EncodeDES(string keyWord, string desPassWord)
        {
            System.Security.Cryptography.TripleDESCryptoServiceProvider tripleDes = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
            //パスワードから共有キーと初期化ベクタを作成
            byte[] desPassWordBytes = System.Text.Encoding.UTF8.GetBytes(desPassWord);
            //共有キーと初期化ベクタを設定
            tripleDes.Key = ResizeBytesArray(desPassWordBytes, tripleDes.Key.Length);
            // Key and IV come from the same password bytes, fitted to 24 and 8 bytes for this
            // provider's default sizes.
            tripleDes.IV = ResizeBytesArray(desPassWordBytes, tripleDes.IV.Length);
            //文字列をバイト型配列に変換する
            byte[] key = tripleDes.Key;
            byte[] iv = tripleDes.IV;
            byte[] keyWordBytes = System.Text.Encoding.Unicode.GetBytes(keyWord);
            //メモリストリームを作成
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            //暗号化オブジェクトを作成
            System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, tripleDes.CreateEncryptor(key, iv), System.Security.Cryptography.CryptoStreamMode.Write);
            //書き込む
            cs.Write(keyWordBytes, 0, keyWordBytes.Length);
            //閉じる
            cs.Close();
            //暗号化されたデータを取得
            byte[] encryptedData = ms.ToArray();
            //閉じる
            ms.Close();
            //暗号化されたデータを、Base64で表現可能な文字列に変換する
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Fits bytes into exactly newSize bytes: shorter input is copied with the rest left zero,
        /// and longer input is XOR-folded around the array. For example, with 10 bytes into 8,
        /// bytes 0 to 7 fill the slots, then byte 8 is XORed into slot 0 and byte 9 into slot 1.
        /// </summary>
        private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            byte[] newBytes = new byte[newSize];

            if (bytes.Length <= newSize)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[i] = bytes[i];
                }
            }
            else
            {
                int newCount = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[newCount] ^= bytes[i];

                    newCount++;
                    if (newCount >= newBytes.Length)
                    {
                        newCount = 0;
                    }
                }
            }
            return newBytes;
        }

        /// <summary>
        /// Writes a Shift-JIS conf.ini holding an [ENV] section with an empty server entry and
        /// mode=client, replacing any earlier file.
        /// </summary>
        private void MakeIni(string dir)
        {
            string fileName = "conf.ini";
            string pathToCreate = Path.Combine(dir, fileName);
            try
            {
                if (File.Exists(pathToCreate))
                {
                    File.Delete(pathToCreate);
                }
                //ストリームを開く
                FileStream fs = File.OpenWrite(pathToCreate);
                //ライタに関連づける
                //文字コードはシフトJIS
                StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.GetEncoding("shift-jis"));
                //ファイルの末尾にシークする
                sw.BaseStream.Seek(0, SeekOrigin.End);
                sw.WriteLine("[ENV]");
                sw.WriteLine("server=");
                sw.WriteLine("mode=client");
                sw.Flush();
                //ファイルを閉じる
                sw.Close();
                fs.Close();
                //属性をノーマルに戻す
                File.SetAttributes(pathToCreate, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region VB.NET generated code
        /// <summary>
        /// Releases the container created in InitializeComponent before the base Installer
        /// disposes.
        /// </summary>
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    this.components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private System.ComponentModel.IContainer components;

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
