/*
 * A WPF window that checks at startup that the local database version matches one of the two
 * versions listed in a text file, then runs an update when the button is clicked. The constructor
 * reads the machine's connection settings and the version file, queries the local database, and
 * ends the process if any of these fail or the versions don't match. The settings are kept in a
 * field that the update later reads. On click, the update runs a batch file, then SQL scripts (on
 * server-type machines only), copies a folder tree, opens a help file and writes the version to a
 * central database. Each step appends to the log box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace runsazmantest
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts as an empty instance, is replaced in the constructor, and is read by RunUpdate
        /// for the machine type and the SQL Server data source.
        /// </summary>
        private lansettingAttr lansetting = new lansettingAttr();
        /// <summary>
        /// Holds what LanSetting parses: address is a data source such as ".\SQLEXPRESS", and type
        /// is one of two labels chosen by whether that address starts with ".".
        /// </summary>
        private class lansettingAttr
        {
            private string _type;
            public string type
            {
                get { return _type; }
                set { _type = value; }
            }
            private string _address;
            public string address
            {
                get { return _address; }
                set { _address = value; }
            }
        }
        /// <summary>
        /// Holds the two lines of Ver2Ver.txt: NewVersion is the first line and OldVersion the
        /// second; the second is shown as the version being installed and is the one stored
        /// centrally.
        /// </summary>
        private class Ver2Ver
        {
            private string _OldVersion;
            public string OldVersion
            {
                get { return _OldVersion; }
                set { _OldVersion = value; }
            }
            private string _NewVersion;
            public string NewVersion
            {
                get { return _NewVersion; }
                set { _NewVersion = value; }
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // LanSetting and VersionTXT both end the process on a missing or unreadable file, so
            // by the next lines both objects have been filled from their files.
            lansetting = LanSetting();//واکشی لن ستینگ
            Ver2Ver ver2ver = VersionTXT();//واکشی ورژن2ورژن
            btnUpdate.Content = ("بروزرسانی به نسخه"+ver2ver.OldVersion);//نوشتن روی دکمه
            lbl.Content = ("بروزرسانی نرم افزار حمل و نقل norrelix از نسخه " + ver2ver.NewVersion + " به "+ver2ver.OldVersion+"\nنوع کامپیوتر : "+lansetting.type);//نوشتن روی لیبل
            if (lansetting != null)//اگر فایل لن ستینگ وجود داشت
            {
                string VersionDB =DbLocal(lansetting.address);//واکشی ورژن دیتابیس
                // The check passes if the database reports either line of Ver2Ver.txt. With lines
                // "A" and "B", a database at "A" or at "B" can proceed, so the update can be run
                // again on a database that already reports "B".
                if ((ver2ver.NewVersion == VersionDB)||(ver2ver.OldVersion==VersionDB))//اگر ورژن با آن موارد هماهنگی داشت
                {

                }
                else //اگر هماهنگی نداشت
                {
                    MessageBox.Show("اشکال در بروز رسانی نرم افزار ، لطفا با پشتیبانی تماس بگیرید www.syrerio.com");
                    Environment.Exit(0);//خروج از نرم افزار
                }
            }
            else
            {
                MessageBox.Show("خطا در واکشی لن ستینگ");
            }
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)//کد اجرایی کلیک روی دکمه
        {
            IMGlOADING.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Wait;
            // The wait runs on a pool thread so the loading image and wait cursor get painted; the
            // continuation is scheduled back on the UI thread because RunUpdate touches controls
            // directly.
            Task.Factory.StartNew(() =>
            {
                // The sleep only delays the work. RunUpdate then runs entirely on the UI thread,
                // so the window stays unresponsive until it returns, and the loading image is
                // hidden only after that.
                System.Threading.Thread.Sleep(4000);
            }).ContinueWith((t) =>
            {
                RunUpdate();
                IMGlOADING.Visibility = Visibility.Hidden;
                Mouse.OverrideCursor = null;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RunUpdate()
        {
            // Nothing re-enables the button, so the update can be started once per run of the
            // program.
            btnUpdate.IsEnabled = false;
            //kill process

            try
            { Process.Start(AppDomain.CurrentDomain.BaseDirectory + "Files/kill.bat"); }
            catch
            { }

            //update query sql
            if (lansetting.type=="سرور")
            {
                string txt = null;
                try
                { txt = ExeQuery(lansetting.address); }
                catch
                { }
                // ExeQuery catches errors for each script itself, so null here means it failed
                // outside that loop, for example a missing query folder. A non-null result
                // replaces the whole log rather than appending to it.
                if (txt!=null)//اگر مقدار بازگشتی داشت
                {
                    txtLog.Text = txt;
                    txtLog.Text += "\n\n";
                }
                else//اگر نداشت
                {
                    txtLog.Text += " ××× خطا در اجرا کوئری های بانک اطلاعاتی سرور";
                }
            }
            //update Copy
            string sourcePath = AppDomain.CurrentDomain.BaseDirectory + "Files/2-copy2haml";
            // This is the same folder that LanSetting reads its file from; existing files there
            // are overwritten.
            string targetPath = "D:/hamlnaghl";
            // Errors for single files and subfolders are logged inside Copy. This catch fires only
            // when the top level fails, such as a missing source folder.
            try
            { Copy(sourcePath, targetPath); }
            catch
            { txtLog.Text += " ××× پوشه " + sourcePath + " کپی نشد\n\n"; }

            try
            { Process.Start(AppDomain.CurrentDomain.BaseDirectory + "Files/help.pdf"); }
            catch 
            { }
            try//ذخیره سازی ورژن در دیتابیس سرور norrelix
            {
                // The version file is read again here, and its second line is the value recorded
                // centrally.
                Ver2Ver ver2ver = VersionTXT();
                Dbup(lansetting.address, ver2ver.OldVersion);
            }
            catch
            {
                txtLog.Text+="\n ××× خطا در ذخیره سازی ورژن در دیتابیس سرور norrelix";
            }
        }

        /// <summary>
        /// Copies recursively. It creates the target folder, copies each file with overwrite, then
        /// recurses into each subfolder under the same name. For example, source/a.txt and
        /// source/sub/b.txt become target/a.txt and target/sub/b.txt. A subfolder is logged as
        /// copied even if some files inside it failed, because those failures are caught deeper
        /// down.
        /// </summary>
        private void Copy (string sourceDir, string targetDir)// کپی فایل ها از مسیر فلش به هارد کامپیوتر
        {
                //get file list from directory
                string[] fileList = Directory.GetFiles(sourceDir);
                Directory.CreateDirectory(targetDir);

                //copy all files
                foreach (string srcPath in fileList)
                {
                    //use a try so if a file fails, the code will continue
                    try
                    {
                        File.Copy(srcPath, System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(srcPath)), true);
                        txtLog.Text += " √√√ فایل " + srcPath+ " با موفقیت کپی شد\n\n";
                    }
                    catch
                    {
                        txtLog.Text += " ××× فایل " + srcPath + " کپی نشد\n\n";
                    }
                }

                //get folder list from directory
                string[] folderList = Directory.GetDirectories(sourceDir);

                //copy subfolders
                foreach (string folderPath in folderList)
                {
                    //try so failure to copy a sub folder does not merit the entire operation
                    try
                    {
                        Copy(folderPath, System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(folderPath)));
                        txtLog.Text += " √√√ پوشه " + folderPath + " با موفقیت کپی شد\n\n";
                    }
                    catch
                    {
                        txtLog.Text += " ××× پوشه " + folderPath + " کپی نشد\n\n";
                    }
                }   
        }
        /// <summary>
        /// Joins the file's two lines with a backslash into a data source. For example, "." and
        /// "SQLEXPRESS" give ".\SQLEXPRESS", typed as server, while "PC1" and "SQLEXPRESS" give
        /// "PC1\SQLEXPRESS", typed as client. Any failure shows a message and ends the process.
        /// </summary>
        private static lansettingAttr LanSetting()
        {
            lansettingAttr lansetting = new lansettingAttr();
            try
            {
                string fileName = "D:/hamlnaghl/LanSetting.txt";
                if(!File.Exists(fileName))
                { 
                    MessageBox.Show("فایل کانفیگ دیتابیس وجود ندارد"); 
                    // Environment.Exit ends the process here, so the reader below is never reached
                    // for a missing file.
                    Environment.Exit(0);
                }
                StreamReader reader = new StreamReader(fileName);
                string inputLine = reader.ReadLine();
                string[] lines = new string[2];
                int i = 0;
                // The buffer holds exactly two lines. A third line throws IndexOutOfRange, which
                // the catch turns into a message and exit. With one line, lines[1] stays null and
                // concatenates as empty, giving "name\".
                while (inputLine != null)
                {
                    lines[i] = inputLine;
                    inputLine = reader.ReadLine(); 
                    i++;
                }
                reader.Close();
                string address = lines[0]+"\\"+lines[1];
                lansetting.address = address;
                // An empty file gives address "\" (two nulls joined), which does not start with
                // "." and so is typed as client.
                if (address.Substring(0, 1) != ".")//اگر نوع لن ستینگ به گونه ی بود که کلاینت باشد
                {
                    lansetting.type = "کلاینت";
                }
                else //اگر نوع لن ستینگ به گونه ی بود که سرور باشد
                {
                    lansetting.type = "سرور";
                }
                return lansetting;
            }
            catch
            {
                MessageBox.Show("خطا در واکشی فایل لن ستینگ");
                Environment.Exit(0);
            }
            return lansetting;
        }

        /// <summary>
        /// Uses the same two-line buffer as LanSetting, so a file with more than two lines throws
        /// and ends the process. It is called once at startup and again during the update.
        /// </summary>
        private static Ver2Ver VersionTXT()//واکشی ورژن نصبی از داخل فایل مربوطه
        {
            Ver2Ver ver2ver = new Ver2Ver();
            try
            {
                string fileName =AppDomain.CurrentDomain.BaseDirectory + "Files/Ver2Ver.txt";
                StreamReader reader = new StreamReader(fileName);
                string inputLine = reader.ReadLine();
                string[] lines = new string[2];
                int i = 0;
                while (inputLine != null)
                {
                    lines[i] = inputLine;
                    inputLine = reader.ReadLine();
                    i++;
                }
                reader.Close();
                ver2ver.NewVersion = lines[0];
                ver2ver.OldVersion = lines[1];
                return ver2ver;
            }
            catch
            {
                MessageBox.Show("فایل Ver2Ver وجود ندارد یا خراب است");
                Environment.Exit(0);
            }
            return ver2ver;
        }

        /// <summary>
        /// Reads thisDBversion from the first row of ConfigApp. An empty table makes dread[0]
        /// throw, which, like a failed connection, shows a message and ends the process.
        /// </summary>
        static public string DbLocal(string DataSource)//واکشی ورژن نرم افزار از دیتابیس لوکال
        {      
            string connectString;
            try
            {
                connectString = "Data Source="+DataSource+";Network Library=DBMSSOCN;Initial Catalog=HamlNaghl;User Id=sa;Password=YOUR_LOCAL_DB_PASSWORD;";
                string SQLQuery = "select thisDBversion from ConfigApp";
                SqlConnection connection = new SqlConnection(connectString);
                SqlCommand dcmd = new SqlCommand(SQLQuery, connection);
                connection.Open();
                SqlDataReader dread = dcmd.ExecuteReader();
                dread.Read();
                string DBVersion = dread[0].ToString();
                connection.Close();
                return DBVersion;
            }
            catch
            {
                MessageBox.Show("دسترسی به دیتابیس لوکال مقدور نیست ");
                Environment.Exit(0);
            }
            return "";
        }

        /// <summary>
        /// Runs every .sql file in Files/1-query against the HamlNaghl database in the order the
        /// directory enumeration returns them. A failing script is logged and the loop moves on to
        /// the next. SMO's ExecuteNonQuery is used so scripts can contain GO batch separators.
        /// </summary>
        static public string ExeQuery(string DataSource)//اجرای کورهای اپدیت کننده دیتابیسی
        {
            string connectString = "Data Source=" + DataSource + ";Network Library=DBMSSOCN;Initial Catalog=HamlNaghl;User Id=sa;Password=YOUR_LOCAL_DB_PASSWORD;";
            SqlConnection conn = new SqlConnection(connectString);
            string retValue = "";
            foreach (string fileName in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory + "Files/1-query", "*.sql"))
            {
                string script = System.IO.File.ReadAllText(fileName);
                // Each script gets a new Server object wrapping the same SqlConnection.
                Server server = new Server(new ServerConnection(conn));
                try
                {
                    server.ConnectionContext.ExecuteNonQuery(script);
                    retValue += "------------------------------------------------------------------------------------------------------------------------------------------------------------------------\n";
                    retValue += " √√√ فایل " + fileName + "با موفقیت اجرا شد\n\n";
                    retValue += "------------------------------------------------------------------------------------------------------------------------------------------------------------------------\n";
                }
                catch (Exception)
                {
                    retValue += "------------------------------------------------------------------------------------------------------------------------------------------------------------------------\n";
                    retValue += " ××× فایل " + fileName + "اجرا نشد\n";
                    retValue += "------------------------------------------------------------------------------------------------------------------------------------------------------------------------\n";
                }
            }
            conn.Close();
            // Adds a heading for the file-copy section; Copy's messages are appended after it in
            // RunUpdate.
            retValue += "\n--------------------- کپی فایل ها ---------------------\n";
            return retValue;
        }

        /// <summary>
        /// First reads SazmanCode from the first row of the local CompanyInf table. That part is
        /// outside the try, so its errors reach RunUpdate's catch and are logged there as a general
        /// failure. The central update below logs its own errors, including the exception text.
        /// </summary>
        private void Dbup(string DataSource,string version)
        {
            string SazmanCode;
            //Initial Configuration Variables
            string connectString = "Data Source=" + DataSource + ";Network Library=DBMSSOCN;Initial Catalog=HamlNaghl;User Id=sa;Password=YOUR_LOCAL_DB_PASSWORD;";                        
            string SQLQuery = "select SazmanCode from CompanyInf";
            
            SqlConnection connection = new SqlConnection(connectString);
            SqlCommand dcmd = new SqlCommand(SQLQuery, connection);            
            connection.Open();            
            SqlDataReader dread = dcmd.ExecuteReader();
            dread.Read();
            SazmanCode = dread[0].ToString();
            connection.Close();
            
            try
            {
                string connectStringCentral = "Data Source=203.0.113.10,1434;Network Library=DBMSSOCN;Initial Catalog=evdedex_ssddcodb;User Id=YOUR_CENTRAL_DB_USER;Password=YOUR_CENTRAL_DB_PASSWORD;Connection Timeout=20";
                string updateExistingCommand = "UPDATE CompanyInf SET LastVersinOfSoftware = @version WHERE SazmanCode = @sazmanCode;";
                SqlConnection cnUpdateExisting = new SqlConnection(connectStringCentral);
                SqlCommand cmdUpdateExisting = new SqlCommand(updateExistingCommand, cnUpdateExisting);
                // A null value would leave the parameter without a value when the command is sent,
                // so an empty string is used instead.
                cmdUpdateExisting.Parameters.AddWithValue("@version", version ?? "");
                cmdUpdateExisting.Parameters.AddWithValue("@sazmanCode", SazmanCode);
                cnUpdateExisting.Open();
                // If no central row has this SazmanCode, zero rows change and the success message
                // below is still logged.
                cmdUpdateExisting.ExecuteNonQuery();
                cnUpdateExisting.Close();
                txtLog.Text +="\n √√√ ورژن آپدیت شده در سرور norrelix اعمال گردید\n";
            }
            catch (Exception ex)
            {
                txtLog.Text += "\n ××× executeSQLUpdate: problem with command:e=" + ex + "\n";
            }
        }
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the process right away, including while an update is waiting to run.
            Environment.Exit(0);
        }
    }
}
