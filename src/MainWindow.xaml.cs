/*
 * At load the window reads the registry for installed IAR Embedded Workbench for Arm entries and
 * J-Link installs, shows them in two lists, and fills the MCU picker from the .icf entries of an
 * embedded config.zip. The selection handlers keep the chosen install folder and version in
 * fields. Each patch button falls back to a folder dialog when nothing is chosen, packs path,
 * version and MCUs into a SaveInfo, and starts a background thread. IarPatch extracts matching
 * config.zip entries under the IAR arm folder. JLinkPatch extracts JLinkDevices.zip either under
 * the roaming AppData SEGGER folder or into the install folder, merging JLinkDevices.xml by chip
 * name. Workers report only through LogInfo and re-enable their button through the dispatcher.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Forms;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace EVRIRIX
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Install folder of the selected IAR entry, or the folder picked by hand; empty makes the
        /// IAR patch button open a folder dialog.
        /// </summary>
        private string iarPath = string.Empty;
        /// <summary>
        /// Either the registry version string of the selected J-Link, or "77004"/"77003" from the
        /// version question, compared numerically in JLinkPatch.
        /// </summary>
        private string jlinkVer = string.Empty;
        private string jlinkPath = string.Empty;

        public MainWindow()
        {
            InitializeComponent();
            // Bindings created without an explicit source, such as the ActualHeight binding below,
            // resolve against the window unless a control sets its own DataContext.
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var EWLocation = new List<EWInfo>();
            // The 32-bit uninstall view under HKLM; each subkey describes one installed program.
            string osReg = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            // OpenSubKey returns null when the key is absent, so the GetSubKeyNames call then
            // throws inside the try and the list ends up empty.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(osReg);
            try
            {
                foreach (var item in key.GetSubKeyNames())
                {
                    RegistryKey osKey = Registry.LocalMachine.OpenSubKey(osReg + @"\" + item);
                    // Entries without a DisplayName are skipped before the name comparison.
                    if (osKey.GetValue("DisplayName") == null)
                        continue;
                    // Both capitalisations of the product name are accepted.
                    if (osKey.GetValue("DisplayName").ToString() == "IAR Embedded Workbench for Arm" ||
                        osKey.GetValue("DisplayName").ToString() == "IAR Embedded Workbench for ARM")
                    {
                        var install = new EWInfo();
                        install.Version = (string)osKey.GetValue("DisplayVersion");
                        install.Location = (string)osKey.GetValue("InstallLocation");
                        EWLocation.Add(install);
                    }
                }
            }
            catch { EWLocation.Clear(); }
            // A failure anywhere in the scan clears everything found so far, so the IAR list is
            // all or nothing. The binding follows the window's ActualHeight and keeps each list
            // 130 units shorter than the window.
            var binding = new System.Windows.Data.Binding("ActualHeight");
            binding.Converter = new ModuleConfigHeightConverter(130);
            binding.UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;
            lvUsers.SetBinding(HeightProperty, binding);
            lvUsers.ItemsSource = EWLocation;
            // Preselecting the first entry raises SelectionChanged, which fills iarPath without
            // user action.
            if (EWLocation.Count > 0) lvUsers.SelectedIndex = 0;

            var Jlinkloc = new List<EWInfo>();
            // If this HKCU key has no subkeys, its own CurrentVersion/InstallPath values describe
            // a single install; otherwise each subkey is read as one installed version.
            string jlinkReg = @"SOFTWARE\SEGGER\J-Link";
            RegistryKey jlinkKey = Registry.CurrentUser.OpenSubKey(jlinkReg);
            try
            {
                if (jlinkKey.GetSubKeyNames().Length == 0)
                {
                    var install = new EWInfo();
                    // A missing CurrentVersion value makes ToString throw; the catch then empties
                    // the whole J-Link list.
                    install.Version = jlinkKey.GetValue("CurrentVersion").ToString();
                    install.Location = (string)jlinkKey.GetValue("InstallPath");
                    Jlinkloc.Add(install);
                }
                else
                {
                    foreach (String keyName in jlinkKey.GetSubKeyNames())
                    {
                        RegistryKey subKey = Registry.CurrentUser.OpenSubKey(jlinkReg + @"\" + keyName);
                        var install = new EWInfo();
                        install.Version = subKey.GetValue("CurrentVersion").ToString();
                        install.Location = (string)subKey.GetValue("InstallPath");
                        Jlinkloc.Add(install);
                    }
                }
            }
            catch { Jlinkloc.Clear(); }
            // The same binding instance is reused, so the J-Link list gets the same 130-unit
            // margin.
            JlinkUsers.SetBinding(HeightProperty, binding);
            JlinkUsers.ItemsSource = Jlinkloc;
            if (Jlinkloc.Count > 0) JlinkUsers.SelectedIndex = 0;

            ObservableCollection<string> mcu = new ObservableCollection<string>();
            // Manifest resource names are prefixed with the assembly name, giving
            // "<AssemblyName>.config.zip".
            string appName = Assembly.GetExecutingAssembly().GetName().Name;
            foreach (string resFileName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (resFileName == appName + ".config.zip")
                {
                    using (Stream srcStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resFileName))
                    {
                        using (ZipArchive archive = new ZipArchive(srcStream, ZipArchiveMode.Read))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Directory entries have an empty Name and are skipped; only files
                                // whose text from the last dot matches ".icf" in any case are
                                // used.
                                if (entry.Name != "" && entry.Name.Substring(entry.Name.LastIndexOf(".")).ToLower() == ".icf")
                                    try
                                    {
                                        // The first eight characters of the file name are taken as
                                        // the part number, so several .icf files for one part
                                        // collapse into one picker item. Names shorter than eight
                                        // characters throw, and the exception is logged.
                                        string mcuName = entry.Name.Substring(0, 8);
                                        if (!mcu.Contains(mcuName)) mcu.Add(mcuName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogInfo(ex.ToString(), Brushes.Red);
                                    }
                            }
                        }
                    }
                }
            }
            mcuComb.MulItemsSource = mcu;
            // The first listed MCU starts out selected.
            mcuComb.SelectedItems = new ObservableCollection<string>() { mcu[0] };

            ShowSteps();
        }

        private void ShowSteps()
        {
            LogTB.Foreground = Brushes.Purple;
            // Each left-column text is padded to 35 characters before the "|" so the IAR and
            // J-Link steps sit side by side.
            LogTB.Text = "IAR Patch:".PadRight(35, ' ') + "| JLink Patch:\n" +
                "Step1: Select MCU PN or ALL.".PadRight(35, ' ') + "| Step1: Select JLink Version.\n" +
                "Step2: Select IAR Version.".PadRight(35, ' ') + "| Step2: Click \"JLink Patch\" button.\n" +
                "Step3: Click \"IAR Patch\" button.".PadRight(35, ' ') + "|";
            LogTB.ScrollToLine(LogTB.LineCount - 1);
        }

        private void lvUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {           
            if (lvUsers.SelectedItems.Count == 0)
                iarPath = string.Empty;
            else
            {
                // Location can be null when the uninstall entry has no InstallLocation value.
                iarPath = (lvUsers.SelectedItems[0] as EWInfo).Location;
            }
            // Any change of selection replaces the log with the instructions.
            ShowSteps();
        }

        private void PatchBtnButton_Click(object sender, RoutedEventArgs e)
        {
            LogTB.Clear();

            // A cleared selection also counts as no path. The list's mouse handler clears the
            // selection when the user clicks outside the last row. Cancelling the dialog aborts
            // the patch.
            if (iarPath == string.Empty || lvUsers.SelectedItems.Count == 0)
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    iarPath = dialog.SelectedPath;
                else
                    return;
            }
            if (mcuComb.SelectedItems.Count == 0)
            {
                LogInfo("Select a MCU first!", Brushes.Red);
                return;
            }
            SaveInfo saveInfo = new SaveInfo();

            // Zip entry paths are laid out relative to the install's arm subfolder.
            saveInfo.SavePath = iarPath + @"\arm";
            saveInfo.SelectedMCU = mcuComb.SelectedItems;
            // The worker receives the SaveInfo as its object argument. The button stays disabled
            // until IarPatch posts the re-enable at its end.
            Thread thread = new Thread(IarPatch);
            thread.Start(saveInfo);
            PatchBtn.IsEnabled = false;

        }

        /// <summary>
        /// Runs on a worker thread, so it touches no control directly and sends all output through
        /// LogInfo and the dispatcher.
        /// </summary>
        private void IarPatch(object saveInfo)
        {
            SaveInfo info = (SaveInfo)saveInfo;
            
            string appName = Assembly.GetExecutingAssembly().GetName().Name;
            foreach (string resFileName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (resFileName == appName + ".config.zip")
                {
                    using (Stream srcStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resFileName))
                    {
                        using (ZipArchive archive = new ZipArchive(srcStream, ZipArchiveMode.Read))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Empty names belong to directory entries, which are never
                                // written.
                                if (entry.Name != "")
                                {
                                    bool match = false;
                                    foreach (string mcu in info.SelectedMCU)
                                    {

                                        // A part number containing x or X loses its last
                                        // character, so a "...x" name matches any entry whose name
                                        // contains the remaining prefix.
                                        string m = mcu;
                                        if (mcu.Contains('x') || mcu.Contains('X'))
                                            m = mcu.Remove(mcu.Length - 1);
                                        // The match looks only at the entry's file name, not its
                                        // folder path.
                                        if (entry.Name.Contains(m))
                                        {
                                            match = true;
                                            break;
                                        }
                                        // For these six part numbers, the last digit is also
                                        // swapped for 'x': "HC32L160" becomes "HC32L16x", so
                                        // family-named files are copied too.
                                        if (m == "HC32L160" ||
                                            m == "HC32L166" ||
                                            m == "HC32L180" ||
                                            m == "HC32L186" ||
                                            m == "HC32L126" ||
                                            m == "HC32L121")
                                        {
                                            m = m.Remove(m.Length - 1) + 'x';
                                            if (entry.Name.Contains(m))
                                            {
                                                match = true;
                                                break;
                                            }
                                        }
                                    }
                                    // Entries that match none of the selected MCUs are not
                                    // extracted.
                                    if (!match)
                                    {
                                        continue;
                                    }

                                    try
                                    {
                                        // Cutting FullName at its last '/' gives the entry's
                                        // folder. An entry at the zip root has no '/', so
                                        // Remove(-1) throws and ends up in the catch below.
                                        string fileDir = info.SavePath + "\\" + entry.FullName.Remove(entry.FullName.LastIndexOf("/"));
                                        Directory.CreateDirectory(fileDir);
                                        string filePath = info.SavePath + "\\" + entry.FullName;
                                        // File.Create overwrites any existing file of that name.
                                        using (Stream stream = entry.Open())
                                        using (FileStream fs = File.Create(filePath))
                                        {
                                            stream.CopyTo(fs);
                                        }
                                        LogInfo(entry.Name + " Copied.", Brushes.Purple);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogInfo(ex.ToString(), Brushes.Red);
                                        // The second message asks the user to try again running as
                                        // administrator.
                                        LogInfo("请尝试以管理员身份重新运行！", Brushes.Red);
                                    }

                                }
                            }
                        }
                    }
                }
            }
            // Posted at SystemIdle, the same priority as LogInfo, so the dispatcher runs it after
            // every log line this worker has queued. Any failure is swallowed, for example once
            // the window is gone.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.SystemIdle,
                new Action(() =>
                {
                    try
                    { PatchBtn.IsEnabled = true; }
                    catch
                    { }
                })
                );
        }

        /// <summary>
        /// Copies the files of one folder with overwrite, then recurses into each subfolder. An
        /// exception logs its message and stops the rest of that level, while the caller's loop
        /// goes on with its other subfolders.
        /// </summary>
        public void CopyDirectory(string sourceDirPath, string saveDirPath)
        {
            try
            {
                if (!Directory.Exists(saveDirPath))
                {
                    Directory.CreateDirectory(saveDirPath);
                }
                //获取所有文件名称
                string[] filePathList = Directory.GetFiles(sourceDirPath);
                //遍历所有的文件
                foreach (string oldFilePath in filePathList)
                {
                    string newFilePath = saveDirPath + "\\" + Path.GetFileName(oldFilePath);
                    File.Copy(oldFilePath, newFilePath, true);
                    // Logs only the file name, the part after the last backslash.
                    LogInfo(oldFilePath.Substring(oldFilePath.LastIndexOf("\\") + 1) + " Copied.", Brushes.Purple);
                }

                //获取所有文件夹名称
                string[] fileDirList = Directory.GetDirectories(sourceDirPath);
                //遍历所有文件夹
                foreach (string fileDir in fileDirList)
                {
                    CopyDirectory(fileDir, saveDirPath + "\\" + Path.GetFileName(fileDir));//递归
                }
            }
            catch (Exception ex)
            {
                LogInfo(ex.Message, Brushes.Red);                
            }
        }

        /// <summary>
        /// Can be called from worker threads because the update runs on the window's dispatcher.
        /// Foreground applies to the whole text box, so the brush of the latest message colours the
        /// entire log.
        /// </summary>
        public void LogInfo(string Info, Brush brush) =>
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.SystemIdle,
                new Action(() =>
                {
                    try
                    {
                        LogTB.Foreground = brush;
                        LogTB.Text += DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "-->" + Info + Environment.NewLine;
                        LogTB.ScrollToLine(LogTB.LineCount - 1);
                    }
                    catch { }
                })
                );

        /// <summary>
        /// Same path fallback as the IAR button. A folder picked by hand has no known version, so
        /// the user's answer sets jlinkVer to "77004" (Yes) or "77003" (No).
        /// </summary>
        private void JLPatchBtn_Click(object sender, RoutedEventArgs e)
        {
            LogTB.Clear();

            if (jlinkPath == string.Empty || JlinkUsers.SelectedItems.Count == 0)
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    jlinkPath = dialog.SelectedPath;
                else
                    return;
                var result = System.Windows.MessageBox.Show(@"Is the Version later than V770d?", @"JLink Version Check", System.Windows.MessageBoxButton.YesNo);
                if (result == System.Windows.MessageBoxResult.Yes) jlinkVer = "77004";
                else if (result == System.Windows.MessageBoxResult.No) jlinkVer = "77003";
                else return;
            }

            SaveInfo saveInfo = new SaveInfo();

            saveInfo.SavePath = jlinkPath;
            saveInfo.SaveVer = jlinkVer;
            saveInfo.SelectedMCU = mcuComb.SelectedItems;
            Thread thread = new Thread(JLinkPatch);
            // The button is disabled until JLinkPatch posts the re-enable at its end.
            thread.Start(saveInfo);
            JLPatchBtn.IsEnabled = false;
        }

        private void JLinkPatch(object saveInfo)
        {
            SaveInfo info = (SaveInfo)saveInfo;
            string appName = Assembly.GetExecutingAssembly().GetName().Name;
            foreach (string resFileName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (resFileName == appName + ".JLinkDevices.zip")
                    using (Stream srcStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resFileName))
                        using (ZipArchive archive = new ZipArchive(srcStream, ZipArchiveMode.Read))
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                if (entry.Name != "")
                                {
                                    // Versions numerically at or above 77004 go to the per-user
                                    // AppData folder; for example "77003" takes the install-folder
                                    // branch below. A non-numeric version string makes ToInt32
                                    // throw.
                                    if (System.Convert.ToInt32(info.SaveVer) >= 77004)
                                    {
                                        try//对于上位机软件包V7.70以上版本 放置到"C:\Users\"+用户名+"\AppData\Roaming\SEGGER\JLinkDevices\"目录下
                                        {
                                            var appDataPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                                            var jlinkDataPath = appDataPath + @"\SEGGER";
                                            // The entry's full zip folder path is recreated under
                                            // the roaming SEGGER folder. In this branch the chosen
                                            // install folder is not used.
                                            string fileDir = jlinkDataPath + "\\" + entry.FullName.Remove(entry.FullName.LastIndexOf("/"));
                                            Directory.CreateDirectory(fileDir);
                                            string filePath = fileDir + "\\" + entry.Name;
                                            using (Stream stream = entry.Open())
                                            using (FileStream fs = File.Create(filePath))
                                            {
                                                stream.CopyTo(fs);
                                            }
                                            LogInfo(entry.Name + " Copied.", Brushes.Purple);
                                        }
                                        catch (Exception ex1)
                                        {
                                            LogInfo(ex1.ToString(), Brushes.Red);                                            
                                            LogInfo("请尝试以管理员身份重新运行！", Brushes.Red);

                                        }
                                    }
                                    else
                                    {
                                        try
                                        {   //获取原有xml中设备列表
                                            // The existing install-folder JLinkDevices.xml is read
                                            // for every entry before anything is written. If that
                                            // file is missing or unreadable, the exception is
                                            // logged and the entry is skipped.
                                            var oldDeviceList = GetJLinkDevices(info.SavePath + "\\JLinkDevices.xml");
                                            // Any entry whose name contains ".xml" counts as the
                                            // patch device list. It is first written into the
                                            // install folder under its own name, which can
                                            // overwrite JLinkDevices.xml itself; that is why the
                                            // old list was loaded beforehand.
                                            if (entry.Name.ToLower().Contains(".xml"))
                                            {
                                                //获取补丁JlinkDevices.xml
                                                string fileDir = info.SavePath;
                                                string filePath = fileDir + "\\" + entry.Name;
                                                using (Stream stream = entry.Open())
                                                using (FileStream fs = File.Create(filePath))
                                                {
                                                    stream.CopyTo(fs);
                                                }
                                                JLinkDevice newDeviceList = GetJLinkDevices(filePath);

                                                //对比设备并添加
                                                foreach (var device in newDeviceList.DeviceList)
                                                {
                                                    bool match = false;
                                                    // Merge by ChipInfo.Name: each patch device replaces
                                                    // every existing device with the same name and is
                                                    // appended otherwise. Existing A,B plus patch B',C
                                                    // gives A,B',C.
                                                    for (int i = 0; i < oldDeviceList.DeviceList.Count; i++)
                                                    {
                                                        if (oldDeviceList.DeviceList[i].ChipInfo.Name == device.ChipInfo.Name)
                                                        {
                                                            match = true;
                                                            oldDeviceList.DeviceList[i] = device;
                                                        }
                                                    }
                                                    if (!match)
                                                    {
                                                        oldDeviceList.DeviceList.Add(device);
                                                    }
                                                }
                                                //复写源文件
                                                SaveToXml<JLinkDevice>(oldDeviceList, info.SavePath + "\\JLinkDevices.xml");
                                            }
                                            else
                                            {
                                                // Drops the file name and the first folder of the
                                                // entry path: "Top/Sub/file" gives "Sub", so the
                                                // zip's top folder is not recreated inside the
                                                // install folder.
                                                string fileDir = info.SavePath + "\\" + entry.FullName.Remove(entry.FullName.LastIndexOf("/")).Remove(0,entry.FullName.IndexOf("/")+1);
                                                Directory.CreateDirectory(fileDir);
                                                string filePath = fileDir + "\\" + entry.Name;
                                                using (Stream stream = entry.Open())
                                                using (FileStream fs = File.Create(filePath))
                                                {
                                                    stream.CopyTo(fs);
                                                }
                                                LogInfo(entry.Name + " Copied.", Brushes.Purple);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogInfo(ex.ToString(), Brushes.Red);                                            
                                            LogInfo("请尝试以管理员身份重新运行！", Brushes.Red);
                                        }
                                    }
                                }
                            }
            }
            // Re-enables the J-Link button after the queued log lines, the same way IarPatch does.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.SystemIdle,
                new Action(() =>
                {
                    try
                    { JLPatchBtn.IsEnabled = true; }
                    catch
                    { }
                })
                );
        }

        /// <summary>
        /// Deserializes a device list file. The root element must carry the JLinkDevice type's name
        /// because no root attribute overrides it.
        /// </summary>
        private JLinkDevice GetJLinkDevices(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are ignored and no resolver is set, so parsing fetches no external
                // resources.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                readerSettings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(fs, readerSettings))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(JLinkDevice));
                    return (JLinkDevice)xs.Deserialize(reader);
                }
            }
        }

        public void SaveToXml<T>(T t, string path)
        {
            // Writes without an XML declaration, indented, in the system's default encoding.
            XmlWriterSettings setting = new XmlWriterSettings();
            setting.OmitXmlDeclaration = true;
            setting.Encoding = System.Text.Encoding.Default; 
            setting.Indent = true;
            using (XmlWriter xw = XmlWriter.Create(path, setting))
            {
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                // An empty prefix/namespace pair stops the serializer from adding xmlns:xsi and
                // xmlns:xsd to the root element.
                namespaces.Add("", "");
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                xmlSerializer.Serialize(xw, t, namespaces);
            }
            // The message names JLinkDevices.xml whatever T and path are.
            LogInfo("JLinkDevices.xml Updated!", Brushes.Purple);
        }

        /// <summary>
        /// Version and path come from the same entry. A cleared selection empties both, so the
        /// J-Link button falls back to the folder dialog and the version question.
        /// </summary>
        private void JlinkUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (JlinkUsers.SelectedItems.Count == 0)
            {
                jlinkVer = string.Empty;
                jlinkPath = string.Empty;
            }
            else
            {
                jlinkVer = (JlinkUsers.SelectedItems[0] as EWInfo).Version;
                jlinkPath = (JlinkUsers.SelectedItems[0] as EWInfo).Location;
            }
            ShowSteps();
        }

        /// <summary>
        /// Builds a full-width rectangle at the last item's position and height, and clears the
        /// selection for any click outside it. If the last item has no generated container, for
        /// example in an empty list, the selection is cleared as well. Clearing raises
        /// SelectionChanged, which empties the stored path.
        /// </summary>
        private void lvUsers_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var list = sender as System.Windows.Controls.ListView;
            var clickPoint = e.GetPosition(list);
            var last = list.ItemContainerGenerator.ContainerFromIndex(list.Items.Count - 1) as System.Windows.Controls.ListViewItem;
            if (last == null)
            {
                list.SelectedItem = null;
            }
            else
            {
                var lastPoint = last.TranslatePoint(new Point(), list);
                var rec = new Rect(0, lastPoint.Y, list.ActualWidth, last.ActualHeight);
                if (!rec.Contains(clickPoint))
                {
                    list.SelectedItem = null;
                }
            }
        }
    }
}
