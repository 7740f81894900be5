using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows;

using Produkcja.Properties;

namespace Produkcja
{
    public static class UtilsFile
    {
       
        /// <summary>
        /// Only the first bytes are inspected; the file is opened for reading only, sharing it with
        /// any other reader or writer, and must exist, otherwise FileStream throws to the caller.
        /// </summary>
        public static System.Text.Encoding GetFileEncoding(string srcFile)
        {
            // *** Detect byte order mark if any - otherwise assume default
            System.Text.Encoding enc = System.Text.Encoding.Default;
            byte[] buffer = new byte[5];
            // The stream is closed by hand, not with using, so if Read throws the file handle
            // stays open until the stream is finalized.
            FileStream file = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file shorter than five bytes leaves the rest of the buffer as zeros; no zero-based
            // pattern below can match that tail on its own, so the default encoding is returned.
            file.Read(buffer, 0, 5);
            file.Close();

            if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
                enc = System.Text.Encoding.UTF8;
            else if (buffer[0] == 0xfe && buffer[1] == 0xff)
                enc = System.Text.Encoding.BigEndianUnicode;
            else if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0xfe && buffer[3] == 0xff)
                enc = new System.Text.UTF32Encoding(true, true);
            else if (buffer[0] == 0x2b && buffer[1] == 0x2f && buffer[2] == 0x76)
                enc = System.Text.Encoding.UTF7;

            return enc;
        }


        #region Zrodla

        /// <summary>
        /// Metoda pobiera katalog w którym ulokowana jest aplikacja.
        /// </summary>
        /// <returns></returns>
        public static string GetExeDir()
        {
            // Location is the path of the assembly holding this code, so the folder is that of
            // this DLL or EXE, not necessarily the entry program's folder.
            FileInfo fi = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

            return fi.DirectoryName;
        }

        /// <summary>
        /// Metoda pobiera ścieżkę pliku EXE.
        /// </summary>
        /// <returns></returns>
        public static string GetDirExe()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Szyfruje lub deszyfruje wartość ustawienia.
        /// </summary>
        /// <param name="encrypt">Settings.encrypt = true, wartość szyfrowana / Settings.encrypt = false, wartość deszyfrowana.</param>
        /// <param name="fileName">Nazwa pliku zawierającego zaszyfrowane ustawienia.</param>
        public static void EncryptConnectionString(bool encrypt, string fileName)
        {
            System.Configuration.Configuration config = null;
            try
            {

                // The argument is a path to an executable; the opened configuration is its .config
                // file.
                config = ConfigurationManager.OpenExeConfiguration(fileName);

                // Get the connectionStrings section.
                ConnectionStringsSection csSection = config.GetSection("connectionStrings") as ConnectionStringsSection;

                // Not allow to save because of modifications of an inherited object.
                if (!csSection.ElementInformation.IsLocked)
                {
                    // Not allow to save because no modifications of an inherited object.
                    if (!csSection.SectionInformation.IsLocked)
                    {
                        // If not encrypted then encrypt.
                        if (encrypt)
                        {
                            if (!csSection.SectionInformation.IsProtected)
                            {
                                // Uses the Data Protection API (DPAPI) to encrypt the
                                // configuration section using a machine-specific secret key.
                                csSection.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");

                            }
                        }
                        else
                        {
                            if (csSection.SectionInformation.IsProtected)
                            {
                                csSection.SectionInformation.UnprotectSection();
                            }
                        }
                        // You must explicitly force a save of your changes.
                        // Otherwise, you will receive a Configuration Error
                        // "Unrecognized attribute 'configProtectionProvider'"
                        // and the application will throw an exception. This exception
                        // and error is expected because when encrypting the configuration
                        // section, the action adds the "configProtectionProvider" attribute
                        // to the section element.
                        csSection.SectionInformation.ForceSave = true;
                        // Saving inside the check means the file is written once per section that
                        // was changed, so it can be saved twice in one call.
                        config.Save();

                    }
                }

                // Get the appSettings section file
                AppSettingsSection csSection1 = config.GetSection("appSettings") as AppSettingsSection;

                // Not allow to save because of modifications of an inherited object.
                if (!csSection1.ElementInformation.IsLocked)
                {
                    // Not allow to save because no modifications of an inherited object.
                    if (!csSection1.SectionInformation.IsLocked)
                    {
                        // If not encrypted then encrypt.
                        if (encrypt)
                        {
                            if (!csSection1.SectionInformation.IsProtected)
                            {
                                // Uses the Data Protection API (DPAPI) to encrypt the
                                // configuration section using a machine-specific secret key.
                                csSection1.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");

                            }
                        }
                        else
                        {
                            if (csSection1.SectionInformation.IsProtected)
                            {
                                csSection1.SectionInformation.UnprotectSection();
                            }
                        }
                        // You must explicitly force a save of your changes.
                        // Otherwise, you will receive a Configuration Error
                        // "Unrecognized attribute 'configProtectionProvider'"
                        // and the application will throw an exception. This exception
                        // and error is expected because when encrypting the configuration
                        // section, the action adds the "configProtectionProvider" attribute
                        // to the section element.
                        csSection1.SectionInformation.ForceSave = true;
                        config.Save();

                    }
                }



                // Otwiera plik konfiguracyjny w okienku notatnika.
                // Po wprowadzeniu zmian należy je zapisać i ponownie uruchomić program.
                if (encrypt == false)
                {
                    // Notepad is only opened after decryption, so the user edits plain text; the
                    // changes take effect after the program restarts.
                    Process.Start("notepad.exe", config.FilePath);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

        }

        #endregion



        public static bool SprawdzKonfiguracje()
        {
           

            bool lvResult = false;


            try
            {


              

                // Reading each setting forces the user settings file to load and parse; a damaged
                // file throws here, which the catch below treats as corrupt configuration. The
                // value itself is never used.
                foreach (SettingsProperty currentProperty in Produkcja.Properties.Settings.Default.Properties)
                {
                    if (Produkcja.Properties.Settings.Default[currentProperty.Name] != null)
                    {

                    }
                }


               
               
            }
            catch (Exception ex)
            {

                UtilsFiscal.LogInfo("Error: " + ex.Message);

                // lvResult becomes true only when the settings were unreadable and the folders were
                // then deleted; a readable configuration returns false.
                if (UsunPlikKonfiguracji())
                    {

                        lvResult = true;
                    
                    }
               
            }

          
            return lvResult;
        }



        /// <summary>
        /// Returns true when both deletions ran without error, even if neither folder existed.
        /// </summary>
        private static bool UsunPlikKonfiguracji()
        {
            bool lvResult = false;


            try
            {
                string UserConfigPath = UtilsFile.UserConfigPathProductName;
                // The folders are deleted recursively, which removes the saved settings for every
                // version of the program stored under them.
                if (Directory.Exists(UserConfigPath)) Directory.Delete(UserConfigPath, true);

                UserConfigPath = UtilsFile.UserConfigPathProdukcja;
                if (Directory.Exists(UserConfigPath)) Directory.Delete(UserConfigPath, true);

                UtilsFiscal.LogInfo("Error: Poprawnie usunięto plik konfiguracyjny jeśli istniał");

                lvResult = true;

            }
            catch (Exception ex)
            {
                UtilsFiscal.LogInfo("Error: " + ex.Message);
                               
               
            }


            return lvResult;
        }


        /// <summary>
        /// The folder is named after the product name of the entry assembly; if that name is empty,
        /// there is no such folder and null is returned, so that the local application data folder
        /// itself is never taken for it.
        /// </summary>
        private static String UserConfigPathProductName
        {
            get
            {
                // SpecialFolderOption.Create makes the local application data folder if it is
                // missing, so the path is always there to combine.
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                     Environment.SpecialFolderOption.Create);
                var info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                if (string.IsNullOrEmpty(info.ProductName)) return null;
                var final = Path.Combine(local, info.ProductName);

                return final;
            }
        }


        /// <summary>
        /// A second fixed folder name is also removed, so settings stored under the project name
        /// are cleared too.
        /// </summary>
        private static String UserConfigPathProdukcja
        {
            get
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                     Environment.SpecialFolderOption.Create);
                var final = Path.Combine(local, "Produkcja");

                return final;
            }
        }

        /// <summary>
        /// Overwrites pmConfigFile without warning; the section declaration and the setting names
        /// must match the Settings class for the file to load.
        /// </summary>
        public static void StworzPlikConfig(string pmConfigFile)
        {


           
            StringBuilder StringBuilder = new StringBuilder();
            StringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            StringBuilder.AppendLine("<configuration>");

            StringBuilder.AppendLine("<configSections>");

            StringBuilder.AppendLine("<sectionGroup name=\"userSettings\" type=\"System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\">");
            StringBuilder.AppendLine("<section name=\"Produkcja.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" allowExeDefinition=\"MachineToLocalUser\" requirePermission=\"false\" />");
            StringBuilder.AppendLine("</sectionGroup>");
            StringBuilder.AppendLine("</configSections>");

            StringBuilder.AppendLine("<runtime>");
            StringBuilder.AppendLine("<legacyUnhandledExceptionPolicy enabled=\"true\" />");
            StringBuilder.AppendLine("</runtime>");

            StringBuilder.AppendLine("<appSettings>");
            StringBuilder.AppendLine("<add key=\"ClientSettingsProvider.ServiceUri\" value=\"\" />");
            StringBuilder.AppendLine("</appSettings>");


            StringBuilder.AppendLine("<userSettings>");
            StringBuilder.AppendLine("<Produkcja.Properties.Settings>");

            StringBuilder.AppendLine("<setting name=\"KodDrukarki\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"PortCOM\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"PortPredkosc\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"Protokol\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"Kodowanie\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"Kontrola\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"Parzystosc\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"BityStopu\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"Bity\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value />");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"Limit\" serializeAs=\"String\">");
            // Limit is written as 0 and UpgradeRequired as True, so the first start after a fresh
            // file sees a required upgrade.
            StringBuilder.AppendLine("<value>0</value>");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"UpgradeRequired\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value>True</value>");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("<setting name=\"CzyOnline\" serializeAs=\"String\">");
            StringBuilder.AppendLine("<value>False</value>");
            StringBuilder.AppendLine("</setting>");

            StringBuilder.AppendLine("</Produkcja.Properties.Settings>");
            StringBuilder.AppendLine("</userSettings>");

            StringBuilder.AppendLine("<system.web>");
            StringBuilder.AppendLine("<membership defaultProvider=\"ClientAuthenticationMembershipProvider\">");
            StringBuilder.AppendLine("<providers>");
            StringBuilder.AppendLine("<add name=\"ClientAuthenticationMembershipProvider\" type=\"System.Web.ClientServices.Providers.ClientFormsAuthenticationMembershipProvider, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35\" serviceUri=\"\" />");
            StringBuilder.AppendLine("</providers>");
            StringBuilder.AppendLine("</membership>");

            StringBuilder.AppendLine("<roleManager defaultProvider=\"ClientRoleProvider\" enabled=\"true\">");
            StringBuilder.AppendLine("<providers>");
            // 86400 seconds is one day of role cache.
            StringBuilder.AppendLine("<add name=\"ClientRoleProvider\" type=\"System.Web.ClientServices.Providers.ClientRoleProvider, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35\" serviceUri=\"\" cacheTimeout=\"86400\" />");
            StringBuilder.AppendLine("</providers>");
            StringBuilder.AppendLine("</roleManager>");
            StringBuilder.AppendLine("</system.web>");


            StringBuilder.AppendLine("</configuration>");


            System.IO.File.WriteAllText(pmConfigFile, StringBuilder.ToString());


            

        }


        /// <summary>
        /// Returns true only when the value was saved and the section was reloaded; errors are
        /// logged and give false.
        /// </summary>
        public static bool AddOrUpdateAppSettings(string key, string value)
        {
            bool lvResult = false;

            try
            {


                // ConfigurationUserLevel.None writes the application's own .config file, which
                // needs write access to the program folder.
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                // ConfigurationSaveMode.Modified writes only the changed settings, not the whole
                // file again.
                configFile.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, ConfigurationManager.AppSettings keeps returning the cached
                // old values until restart.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);

                lvResult = true;

            }
            catch (Exception ex)
            {
                UtilsFiscal.LogInfo("Error writing app settings: " + ex.Message + ex.StackTrace);
            }

            return lvResult;
        }









    }
}
