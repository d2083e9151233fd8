/*
 * Installs and launches a brand-named MIDlet under the JBlend Java VM. InstallMIDlet backs up the
 * JAD and JAR, asks the base class to run installation, then polls \Windows\java for a .raw
 * manifest whose MIDlet-Name contains the brand name. BeforeStart forces the JavaHeapSize registry
 * value before launch. StartMIDlet first tries the remembered SuiteNumber ("-1" means none), then
 * scans all .raw files, and falls back to reinstalling. A launch runs the VM executable with -R
 * and the suite's .jar, and stores the returned process id in javaId.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Diag = System.Diagnostics;

namespace DrateMex
{
    /// <summary>
    /// This class runs navigation program
    /// for "JBlend" java virtual machine
    /// </summary>
    internal class JBlendAMS : MIDletManager
    {
        #region Private fields

        // Path to the virtual machine executable
        private readonly string vmPath;
        // Virtual machine memory size key in registry
        private readonly string JHS = "JavaHeapSize";
        // Memory volume required for running the navigation programm.
        // It must be exactly 10 Mb for Instinkt. If more - than the programm wouldn'r run.
        private readonly int JHS_VALUE = 10066329;

        #endregion

        #region Ctor

        /// <summary>
        /// Creates an instance
        /// </summary>
        public JBlendAMS(string vmName, string vmPath)
            : base(vmName)
        {
            // Save path to the executable file
            this.vmPath = vmPath;
        }
        #endregion

        #region Private utilities

        /// <summary>
        /// Checks if the file is the one that must be started
        /// </summary>
        private bool CheckFile(FileInfo fi)
        {
            // Open file for reading
            using (StreamReader reader = fi.OpenText())
            {
                // The whole manifest is read as text and matched as a substring, so any
                // MIDlet-Name that begins with the brand name also counts as a match.
                string manifest = reader.ReadToEnd();
                // Brand name is contained in the MIDlet-Name field
                return manifest.IndexOf("MIDlet-Name: " + Properties.Resources.BRAND_NAME) >= 0;
            }
        }

        /// <summary>
        /// Creates a backup of JAD and JAR
        /// When the JBlend rutime is starting it may try to remove the JAR
        /// We must avoid this situation
        /// </summary>
        private void Backup()
        {
            // The base name comes from the base class; the originals and their ._jad/._jar copies
            // are all built from it.
            string path = GetBaseName();
            // Any copy error is swallowed; a failure on the JAD step also skips the JAR step.
            try
            {
                FileInfo jad = new FileInfo(path + ".jad");
                FileInfo _jad = new FileInfo(path + "._jad");
                // The copy works in both directions: if only the original exists it is backed up,
                // and if only the backup exists it is restored; when both or neither exist nothing
                // changes, so an existing backup is never refreshed.
                if (!_jad.Exists && jad.Exists)
                    jad.CopyTo(_jad.FullName, true);
                else if (_jad.Exists && !jad.Exists)
                    _jad.CopyTo(jad.FullName, true);
                // The JAR follows the same two-way rule as the JAD above.
                FileInfo jar = new FileInfo(path + ".jar");
                FileInfo _jar = new FileInfo(path + "._jar");
                if (!_jar.Exists && jar.Exists)
                    jar.CopyTo(_jar.FullName, true);
                else if (_jar.Exists && !jar.Exists)
                    _jar.CopyTo(jar.FullName, true);
            }
            catch { }
        }

        #endregion

        #region MIDlet manager overrides
        /// <summary>
        /// Returns true only when a matching .raw file appears, and records its suite number on the
        /// way out.
        /// </summary>
        protected override bool InstallMIDlet()
        {
            //  Сначала делаем резервные копии jad & jar, если они есть
            Backup();
            //  Запускаем установку МИДлета (JBlend сам скачает и установит jad & jar)
            if (!RunMIDletInstallation()) return false;
            //  Цикл проверяет появление файла приложения
            //  У нас есть 60 секунд до окончания попыток
            int attempts = 60;
            // The decrement happens before the test, so the body runs 59 times (attempts 59 down
            // to 1), which gives about 59 one-second waits.
            while ((attempts = attempts - 1) > 0)
            {
                //  Подготавливаем путь к искомому файлу
                DirectoryInfo di = new DirectoryInfo("\\Windows\\java");
                //  Все файлы с расширением "raw"
                FileInfo[] files = di.GetFiles("*.raw");
                //  Ищем среди них необходимый
                foreach (FileInfo file in files)
                {
                    // A file that cannot be read is skipped instead of aborting the scan.
                    try
                    {
                        // The suite number is the file name with ".raw" removed, so "12.raw"
                        // becomes "12".
                        if (CheckFile(file))
                        {
                            //  Запоминаем точное имя файла-приложения в различных регистрах
                            SuiteNumber = file.Name.Replace(".raw", string.Empty);
                            //  Выходим из цикла, установка в данном случае успешна
                            return true;
                        }
                    }
                    catch { }
                }
                //  Не нашли - задержка на одну секунду
                Thread.Sleep(1000);
            }
            // The polling ran out without any matching manifest appearing.
            return false;
        }

        private int RunMidlet(string suiteNumber)
        {
            // For suite "12", the VM receives the argument string " -R 12.jar".
            Diag.Process proc = Diag.Process.Start(vmPath, " -R " + suiteNumber + ".jar");
            // Callers store this id in javaId.
            return proc.Id;
        }

        protected override void BeforeStart()
        {
            //  Открываем для чтения и записи секцию реестра Jblend
            string key = "Software\\JBlend";
            // The JBlend key is opened writable so that the heap size can be corrected in place.
            RegistryKey reg;
            try
            {
                reg = Registry.CurrentUser.OpenSubKey(key, true);
            }
            catch
            {
                // A failure to open the key is treated the same as a missing key, and the registry
                // is left untouched.
                reg = null;
            }
            //  Проверяем регистр JHS
            if (reg != null)
            {
                try
                {
                    // A missing value reads as 0 and is therefore rewritten; a value stored as a
                    // non-int type makes the unboxing throw, but finally still closes the key.
                    int val = (int)reg.GetValue(JHS, 0);
                    //  Если его значение отличается от необходимого
                    if (val != JHS_VALUE)
                        //  меняем на наше
                        reg.SetValue(JHS, JHS_VALUE);
                }
                finally
                {
                    //  Закрываем реестр
                    reg.Close();
                }
            }
        }

        /// <summary>
        /// Prefers the remembered suite, resets it to "-1" if its manifest no longer matches, then
        /// falls through to a full scan.
        /// </summary>
        protected override bool StartMIDlet()
        {
            //  Подготавливаем путь к искомому файлу
            DirectoryInfo di = new DirectoryInfo("\\Windows\\java");
            // This array is filled by whichever of the two scans below runs.
            FileInfo[] files;

            // Starting from a concrete suite file if name is known
            // This case should be rare on Windows Mobile
            // because installation aften returns false resulting in a fresh installation
            if (SuiteNumber != "-1")
            {
                //  Ищем файл по найденному ранее имени
                files = di.GetFiles(SuiteNumber + ".raw");
                //  Если файл найден
                if (files.Length > 0)
                {
                    //  Проверяем
                    if (CheckFile(files[0]))
                        //  Запускаем
                        javaId = RunMidlet(SuiteNumber);
                    else
                        //  Несовпадение имен - отчищаем идентификатор MIDlet'а
                        SuiteNumber = "-1";
                }
            }
            // This is the first launch after installation
            // or Jblend has just launched a different suite.
            // or this is JBlend and re-launching a suite has no effect
            if (SuiteNumber == "-1")
            {
                //  Ищем любой файл с расширением "raw"
                files = di.GetFiles("*.raw");
                // This stays empty when no manifest matches, which sends control to
                // reinstallation.
                string suiteNumber = string.Empty;
                //  В обнаруженном списке файлов
                foreach (FileInfo file in files)
                {
                    //  Каждый файл является потенциальным кандидатом на запуск
                    if (CheckFile(file))
                    {
                        //  Запоминаем точное имя
                        suiteNumber = file.Name.Replace(".raw", string.Empty);
                        // The first match wins; GetFiles does not guarantee any order, so with
                        // several matching suites the one chosen may vary.
                        break;
                    }
                }
                if (suiteNumber != string.Empty)
                {
                    // The number is remembered so that the next start can use the direct path
                    // above.
                    SuiteNumber = suiteNumber;
                    // Запускаем
                    javaId = RunMidlet(suiteNumber);
                }
                else
                {
                    // The suite did not exist
                    // Install it
                    return InstallMIDlet();
                }
            }
            // Reached after a launch attempt or when the remembered suite was kept.
            return true;
        }
        #endregion
    }
}
