/*
 * Runs a desktop updater window that upgrades an installed application folder and its SQL Server
 * database. At startup it reads a database settings file and a version file, classifies the
 * connection as WEBSAZMAN, SQLSERVER or ODBC, and for targets other than WEBSAZMAN ends the
 * process unless the database reports one of the two listed versions. Pressing the update button
 * waits briefly off the UI thread. Then, on the UI thread, it runs the .sql scripts when the type
 * is WEBSAZMAN or ODBC, copies the new program files over the chosen folder, launches a helper
 * script and, for targets other than WEBSAZMAN, rewrites the stored version. The settings read in
 * the constructor are kept in sqlPath for the update, and most steps append their outcome to
 * txtLogPatch.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Windows.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.SqlServer.Management.Smo;
namespace runsazmantest
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings parsed from pathToDb.txt by CheckTypeDb. type is WEBSAZMAN, SQLSERVER or ODBC,
        /// and address is the first two file lines joined around ";Persist Security Info=True".
        /// par3 and par4 are the third and fourth lines, and are null when the file is shorter.
        /// </summary>
        private class SqlPath
        {
            public string type { get; set; }
            public string address { get; set; }
            public string par3 { get; set; }
            public string par4 { get; set; }
        }
        /// <summary>
        /// Holds the two lines of version.txt: NewVersion from the first line and OldVersion from
        /// the second. The database must report one of them before an update is allowed.
        /// </summary>
        private class FileVersion
        {
            public string OldVersion { get; set; }
            public string NewVersion { get; set; }
        }
        /// <summary>
        /// Replaced in the constructor by CheckTypeDb and read later by UpdateDir, so the update
        /// uses the settings loaded when the window opened.
        /// </summary>
        private SqlPath sqlPath = new SqlPath();
        public MainWindow()
        {
            try
            {
                // The helper script is started without waiting for it. A failure to start it is
                // ignored, so the window still opens.
                System.Diagnostics.Process.Start(AppDomain.CurrentDomain.BaseDirectory + "runForDb.cmd");
            }
            catch { }
            InitializeComponent();
            // The path is relative, so the file is looked up in the current working directory,
            // unlike version.txt, which is read from the application base directory. CheckTypeDb
            // ends the process instead of returning when the file is missing or malformed.
            sqlPath = CheckTypeDb("pathToDb.txt");
            FileVersion structVer = GetFileVersion();
            btnUpdate.Content = "نسخه قبل به روز رسانی : " + structVer.OldVersion;
            label2.Content = "نسخه جدید : " + structVer.NewVersion + " "
                + " نسخه قبل : " + structVer.OldVersion
                + " نوع دیتابیس : " + sqlPath.type;
            if (sqlPath != null)
            {
                // Addresses containing "Data Source=." skip the version check; every other address
                // must hold a matching version in the database.
                if (!sqlPath.address.Contains("Data Source=."))
                {
                    string TmpVer = DbLocal(sqlPath.address);
                    // The update is allowed when the database already holds either version. For
                    // example, with NewVersion "4.2" and OldVersion "4.1", a database at "4.1"
                    // passes, while "4.0" shows the message and ends the process.
                    if (structVer.NewVersion == TmpVer || structVer.OldVersion == TmpVer)
                    {
                    }
                    else
                    {
                        MessageBox.Show("نسخه ناسازگاری که قصد به روز رسانی دارید\n شما اکنون ورژن دیگری ارتقا یافته است لطفا تنها از ورژنی که گفته شد استفاده فرمائید");
                        System.Environment.Exit(0);
                    }
                }
            }
            else
            {
                MessageBox.Show("فایل تنظیمات دیتابیس یافت نشد");
            }
        }
        #region BtnUpdate
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The update proceeds only when Sazman.exe exists directly inside the chosen folder.
            if (!File.Exists(txtFolder.Text + "\\Sazman.exe"))
            {
                MessageBox.Show("مسیر انتخاب شده نامعتبر است");
            }
            else
            {
                if (txtFolder.Text == "")
                {
                    MessageBox.Show("هیچ مسیری انتخاب نشده...");
                }
                imgLoad.Visibility = Visibility.Visible;
                Mouse.OverrideCursor = Cursors.Wait;
                // WaitMoment sleeps on a pool thread so the loading image and wait cursor get
                // painted. The continuation is scheduled on the UI synchronization context because
                // ForTask and UpdateDir write to controls directly.
                Task.Factory.StartNew(() => WaitMoment()).ContinueWith((t) => ForTask(t), TaskScheduler.FromCurrentSynchronizationContext());
                
            }
        }
        /// <summary>
        /// Runs on the UI thread after the delay, so the whole update (scripts, copy, version
        /// write) blocks the window until it finishes. The loading image and cursor are restored
        /// only afterwards.
        /// </summary>
        private void ForTask(Task t)
        {

            UpdateDir();
            imgLoad.Visibility = Visibility.Hidden;
            Mouse.OverrideCursor = null;
        }
        //------------------------UpdateDir
        private void UpdateDir()
        {
            // Nothing in this class enables the button again, so one window performs at most one
            // update.
            btnUpdate.IsEnabled = false;
            try
            {
                System.Diagnostics.Process.Start(AppDomain.CurrentDomain.BaseDirectory + "runForDb.cmd");
            }
            catch
            {

            }

            #region فعالسازی هوشمند

            // For this branch the scripts go through ExeQueryWeb, with the database name derived
            // from par3. Any exception leaves tmpQuery null, and only the failure banner is
            // logged.
            if (sqlPath.address.Contains("Data Source=."))
            {
                string tmpQuery = null;
                try
                {
                    tmpQuery = ExeQueryWeb(sqlPath.address,
                    sqlPath.par3,
                    sqlPath.par4);
                }
                catch { }
                if (tmpQuery != null)
                {
                    // The assignment replaces any earlier log text with the script log before the
                    // success banner is appended.
                    txtLogPatch.Text = tmpQuery;
                    txtLogPatch.Text += "\n###############اجرای فعالسازی هوشمند با موفقیت به پایان رسید###############\n";
                }
                else
                {
                    txtLogPatch.Text += "\n###############فعال سازی هوشمند با مشکل مواجه گردید###############\n";
                }
            }
            else
            {
                // SQLSERVER settings run no scripts here; only ODBC settings go through ExeQuery
                // with Windows authentication.
                if (sqlPath.type == "ODBC")
                {
                    string tmpQuery = null;
                    try
                    {
                        tmpQuery = ExeQuery(sqlPath.address);
                    }
                    catch { }
                    if (tmpQuery != null)
                    {
                        txtLogPatch.Text = tmpQuery;
                        txtLogPatch.Text += "\n###############اجرای فعالسازی هوشمند با موفقیت به پایان رسید###############\n";
                    }
                    else
                    {
                        txtLogPatch.Text += "\n###############فعال سازی هوشمند با مشکل مواجه گردید###############\n";
                    }
                }
            }

            #endregion
            #region کوچ برنامه جدید
            string SourceDir, DestDir;
            // The contents of the New\n folder under the application directory are copied over the
            // selected installation, overwriting existing files.
            SourceDir = AppDomain.CurrentDomain.BaseDirectory + "New\\n";
            DestDir = txtFolder.Text;
            try
            {
                // A missing source folder throws here and is logged once. Failures of single files
                // or subfolders are logged inside CopyDirectory and do not stop the copy.
                CopyDirectory(SourceDir, DestDir);
            }
            catch
            {
                this.txtLogPatch.Text += "\n گیر کرد در کپی \n" + SourceDir + "\n";
            }
            #endregion
            #region فعال سازی Sazman
            try
            {
                // Started without waiting, so the version write below can run while this script is
                // still executing.
                System.Diagnostics.Process.Start(AppDomain.CurrentDomain.BaseDirectory + "Sazman.cmd");
            }
            catch
            {
            }
            #endregion
            #region OnTheRun
            try
            {
                // The version write runs for the same addresses that went through the startup
                // version check, and it re-reads version.txt instead of reusing the constructor's
                // values. Exceptions from the read queries in UpdateVersionToDb land in the catch
                // below.
                if (!sqlPath.address.Contains("Data Source=."))
                {
                    FileVersion _strVer = GetFileVersion();
                    UpdateVersionToDb(sqlPath.address, _strVer.OldVersion);
                }
            }
            catch {
                txtLogPatch.Text += "با دو بازه ورژن نمی توان خطایابی کرد از این ورژن به بعد خطایابی ورژن فعال است\n";
               
            }
            #endregion
        }
        //--------------------------------
        private void CopyDirectory(string sourceDir, string destinationDir)
        {
            // Recursively copies every file and subfolder of sourceDir into destinationDir,
            // creating it when needed. When destinationDir is empty, creation is skipped and
            // Path.Combine yields paths relative to the working directory.
            if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }
            // Get Files & Copy
            string[] files = Directory.GetFiles(sourceDir);
            foreach (string file in files)
            {
                try
                {
                    // The overwrite flag replaces existing files. A locked or read-only target is
                    // logged, and the loop continues with the next file.
                    File.Copy(file, System.IO.Path.Combine(destinationDir, System.IO.Path.GetFileName(file)), true);
                    this.txtLogPatch.Text += "\nفایل کپی شد \n" + file + "\n";
                }
                catch
                {
                    this.txtLogPatch.Text += "\n گیر کرد در کپی \n" + file + "\n";
                }
            }
            // Get dirs recursively and copy files
            string[] dirs = Directory.GetDirectories(sourceDir);
            foreach (string path in dirs)
            {
                try
                {
                    // An exception from the nested call is caught here, so sibling folders are
                    // still copied; files already copied inside the failed folder stay in place.
                    CopyDirectory(path, System.IO.Path.Combine(destinationDir, System.IO.Path.GetFileName(path)));
                    this.txtLogPatch.Text += "\n پوشه کپی شد \n" + path + "\n";
                }
                catch
                {
                    this.txtLogPatch.Text += "\n گیر کرد در کپی \n" + path + "\n";
                }
            }
        }
        /// <summary>
        /// Reads up to five lines. A sixth line overflows arrLines and, like any other read error,
        /// leads to the damaged-settings message and process exit, so callers never receive null.
        /// </summary>
        static SqlPath CheckTypeDb(string _file)
        {
            SqlPath pathstruct = new SqlPath();
            try
            {
                if (!File.Exists(_file))
                {
                    MessageBox.Show("فایل تنظیمات ایجاد نشده...");
                    // Exit ends the process, so the code below runs only when the file exists.
                    System.Environment.Exit(0);
                }
                StreamReader sr = new StreamReader(_file);
                string line = sr.ReadLine();
                string[] arrLines = new string[5];
                int i = 0;
                while (line != null)
                {
                    arrLines[i] = line;
                    line = sr.ReadLine();
                    i++;
                }
                sr.Close();
                // A null second line concatenates as empty. For example, lines "Data Source=srv"
                // and ";User Id=u" give "Data Source=srv;Persist Security Info=True;User Id=u".
                string _str = arrLines[0] + ";Persist Security Info=True" + arrLines[1];
                pathstruct.address = _str;
                try
                {
                    pathstruct.par3 = arrLines[2];
                    pathstruct.par4 = arrLines[3];
                }
                catch
                {

                }
                // _str always holds at least the fixed middle text, so Substring(0, 1) has a
                // character to read. A leading "." gives ODBC, as in ".\SQLEXPRESS". Otherwise
                // "Data Source=." anywhere gives WEBSAZMAN, as in "Data Source=.\SQL", and
                // anything else, such as "Data Source=srv", gives SQLSERVER.
                if (_str.Substring(0, 1) != ".")
                {
                    if (_str.Contains("Data Source=."))
                    {
                        pathstruct.type = "WEBSAZMAN";
                    }
                    else
                    {
                        pathstruct.type = "SQLSERVER";
                    }

                }
                else
                {
                    pathstruct.type = "ODBC";
                }
                return pathstruct;
            }
            catch
            {
                MessageBox.Show("فایل تنظیمات خراب شده...\n لطفا فایل تنظیمات جدید بسازید");
                System.Environment.Exit(0);
                return pathstruct;
            }
           
        }
        /// <summary>
        /// Reads version.txt from the base directory. A missing file or more than two lines ends
        /// the process after a message, and a one-line file leaves OldVersion null.
        /// </summary>
        static FileVersion GetFileVersion()
        {
            FileVersion st_fv = new FileVersion();
            try
            {
                string str = AppDomain.CurrentDomain.BaseDirectory + "version.txt";
                StreamReader sr = new StreamReader(str);
                string line = sr.ReadLine();
                string[] arrLines = new string[2];
                int i = 0;
                while (line != null)
                {
                    arrLines[i] = line;
                    line = sr.ReadLine();
                    i++;
                }
                sr.Close();
                st_fv.NewVersion = arrLines[0];
                st_fv.OldVersion = arrLines[1];
                return st_fv;
            }
            catch {
                MessageBox.Show("فایل ورژن وجود ندارد لطفا ورژن معتبر تهیه نمائید");
                System.Environment.Exit(0);
                return st_fv;
            }
            
        }
        /// <summary>
        /// Opens the Sazman40 catalog with Windows authentication and returns BaseSystemVersion
        /// from the first row of BasicInformation, cut to 10 characters by the varchar(10)
        /// conversion. An empty table makes dr[0] throw, so, like a login failure, it ends the
        /// process.
        /// </summary>
        public static string DbLocal(string DataSource)
        {
            try
            {
                string conStr = @"Data Source=" + DataSource + ";Initial Catalog=Sazman40;Integrated Security=True";
                string sqlCmd = @"select convert(varchar(10) , convert(nvarchar(120) ,BaseSystemVersion))  from BasicInformation";
                SqlConnection con = new SqlConnection(conStr);
                SqlCommand cmd = new SqlCommand(sqlCmd, con);
                con.Open();
                SqlDataReader dr = cmd.ExecuteReader();
                dr.Read();
                string tmpVer = dr[0].ToString();
                con.Close();
                return tmpVer;
            }
            catch (Exception)
            {
                MessageBox.Show("اجازه دسترسی به دیتابیس تعریف شده در فایل تنظیمات وجود ندارد");
                System.Environment.Exit(0);
                // Never reached after Exit, but a value-returning method needs it to compile.
                return "";
            }
        }
        /// <summary>
        /// Executes every .sql file in the Updates folder against Sazman40 with Windows
        /// authentication, in the order the file system enumerates them. Returns a log with one
        /// entry per file; a failing file is logged and the next one still runs. A missing folder
        /// throws to the caller.
        /// </summary>
        public static string ExeQuery(string DataSource)
        {
            string conStr = @"Data Source=" + DataSource + ";Initial Catalog=Sazman40;Integrated Security=True";
            SqlConnection con = new SqlConnection(conStr);
            string tmpStr = "";
            foreach (var file in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory + @"\Updates\New_1398_03_02", "*.sql"))
            {
                string contents = File.ReadAllText(file);
                // Each file gets a new SMO Server over the same SqlConnection.
                // ServerConnection.ExecuteNonQuery runs the whole script text, including batches
                // separated by GO.
                Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(new Microsoft.SqlServer.Management.Common.ServerConnection(con));
                try
                {
                    server.ConnectionContext.ExecuteNonQuery(contents);
                    tmpStr += "\n";
                    tmpStr += "\nفایل کپی شد \n" + file + " با موفقیت به پایان رسید\n";
                    tmpStr += "\n";
                }
                catch (Exception)
                {
                    tmpStr += "\n";
                    tmpStr += "\n گیر کرد در کپی \n" + file + "\n";
                    tmpStr += "\n";
                }
            }
            con.Close();
            tmpStr += "\n 9999999999999999999";
            return tmpStr;
        }


        /// <summary>
        /// Used for WEBSAZMAN settings. It builds the catalog name from par3, connects with address
        /// after removing its backslashes, and runs the same script folder with each script's
        /// database switch pointed at that catalog. A null par3 throws a NullReferenceException to
        /// the caller.
        /// </summary>
        public static string ExeQueryWeb(string address, string par3, string par4)
        {
            string _userName = "";

            // Each digit of par3 adds one letter through the switch, and any other character adds
            // nothing, so a par3 without digits yields an empty catalog name.
            for (int i = 0; i <= par3.Length - 1; i++)
            {
                var s = par3.Substring(i, 1);
                switch(s)
                {
                    case "1":
                        _userName += "S";
                        break;
                    case "2":
                        _userName += "A";
                        break;
                    case "3":
                        _userName += "Z";
                        break;
                    case "4":
                        _userName += "M";
                        break;
                    case "5":
                        _userName += "E";
                        break;
                    case "6":
                        _userName += "S";
                        break;
                    case "7":
                        _userName += "H";
                        break;
                    case "8":
                        _userName += "H";
                        break;
                    case "9":
                        _userName += "A";
                        break;
                    case "0":
                        _userName += "N";
                        break;
                }
            }

            // Every backslash is removed, so "srv\inst" inside the address becomes "srvinst".
            var svr1 = address.Replace("\\", "");
            var source1 = svr1 + ";Initial Catalog=" + _userName + ";Persist Security Info=True";
            SqlConnection Con = new SqlConnection(source1);
            string frLog = "";
            foreach (var file in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory + @"Updates\New_1398_03_02", "*.sql"))
            {
                // Scripts containing USE [SazmanPlus] are redirected to the derived catalog; other
                // USE statements stay as written.
                string contents = File.ReadAllText(file).Replace("USE [SazmanPlus]", "USE [" + _userName + "]");
                Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(new Microsoft.SqlServer.Management.Common.ServerConnection(Con));
                try
                {
                    server.ConnectionContext.ExecuteNonQuery(contents);
                    frLog += "\n";
                    frLog += "\n\nاجرای فایل " + file + " با موفقیت به پایان رسید\n";
                    frLog += "\n";
                }
                catch (Exception)
                {
                    frLog += "\n";
                    frLog += "\n\nخطا در اجرای فایل " + file + "\n";
                    frLog += "\n";
                }

            }
            Con.Close();
            frLog += "\n 9999999999999999999";
            return frLog;
        }

        /// <summary>
        /// Reads the current stored version, then the values of dbo.GlutFn and dbo.VersionFn, and
        /// finally overwrites BaseSystemVersion with dbo.EncryptionFn(OldVersion, current version).
        /// The two reads have no local catch, so their exceptions go to UpdateDir; only the final
        /// update logs its own error.
        /// </summary>
        private void UpdateVersionToDb(string address, string OldVersion)
        {
            string conStr = @"Data Source=" + address + ";Initial Catalog=Sazman40;Integrated Security=True";
            string sqlCmd = @"select convert(varchar(10) , convert(nvarchar(120) ,BaseSystemVersion))  from BasicInformation";
            SqlConnection con = new SqlConnection(conStr);
            SqlCommand cmd = new SqlCommand(sqlCmd, con);
            con.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            dr.Read();
            string tmpVer = dr[0].ToString();
            con.Close();
            string _ko;
            string _vr;
            string tmpsqlCmd2 = @"select [dbo].[GlutFn]() as 'key',[dbo].[VersionFn]() AS 'ver'  ";
            SqlConnection con2 = new SqlConnection(conStr);
            SqlCommand cmd2 = new SqlCommand(tmpsqlCmd2, con2);
            con2.Open();
            SqlDataReader dr2 = cmd2.ExecuteReader();
            dr2.Read();
            _ko = dr2[0].ToString();
            _vr = dr2[1].ToString();
            con2.Close();
            try
            {
                string connStr = @"Data Source=" + _ko + "','" + _vr + "'))";
                // Both values are bound as parameters, and a null value is replaced by an empty
                // string before binding.
                string sqlCmd2 = "update dbo.BasicInformation set BaseSystemVersion=dbo.EncryptionFn(@OldVersion,@TmpVer)";
                SqlConnection con3 = new SqlConnection(conStr);
                SqlCommand cmd3 = new SqlCommand(sqlCmd2, con3);
                cmd3.Parameters.AddWithValue("@OldVersion", OldVersion ?? "");
                cmd3.Parameters.AddWithValue("@TmpVer", tmpVer ?? "");
                con3.Open();
                cmd3.ExecuteNonQuery();
                con3.Close();
                txtLogPatch.Text += "\nبه روز رسانی ورژن دیتابیس باموفقیت اعمال گردید\n";
            }
            catch (Exception ex2)
            {
                // Exception.ToString adds the full exception text, stack trace included, to the
                // log.
                txtLogPatch.Text += "خطا در بروز رسانی \n" + ex2 + "\n";
            }

        }
        #endregion
        #region CLOSE
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {

            // Ends the process immediately with exit code 0, without closing the window through
            // WPF.
            System.Environment.Exit(0);

        }
        #endregion
        #region SelPath
        private void SelectFolder()
        {
            // Uses the WinForms folder dialog, which the using block disposes.
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.SelectedPath = "C\\";
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();
                // Cancel or a blank selection leaves txtFolder unchanged.
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    txtFolder.Text = fbd.SelectedPath;
                }
            }
        }
        #endregion
        #region Explorer
        private void explor_Click_1(object sender, RoutedEventArgs e)
        {
            SelectFolder();

        }


        #endregion

        //##############################################################################################
        private static void WaitMoment()
        {
            // A fixed 4000 ms delay on the pool thread, giving the loading image time to show
            // before UpdateDir takes the UI thread.
            System.Threading.Thread.Sleep(4000);
        }
    }


}
