namespace VSDCustomAction
{
	using System;
	using System.ComponentModel;
	using System.Collections;
	using System.Configuration.Install;
	using System.IO;
	/// <summary>
	/// Summary description for Installer1.
	/// </summary>
	[RunInstaller(true)]
	public class Installer1 : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public Installer1()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		#region Custom install actions
		/// <summary>
		/// Runs once files are placed; the class is picked up by installutil or the setup package
		/// because of RunInstaller(true).
		/// </summary>
		protected override void OnAfterInstall(IDictionary savedState)
		{
			base.OnAfterInstall (savedState);
            try
            {
                string strInstallPath = this.Context.Parameters["INSTALLDIR"];
                // Derives the sibling edition's folder by text swap, e.g. C:\Apps\DataVS2\ becomes
                // C:\Apps\SVS2\. Every occurrence is replaced; a path without "DataVS2" stays
                // unchanged, and then nothing is deleted, as it is the folder just installed.
                string strOtherInstallPath = strInstallPath.Replace("DataVS2", "SVS2");
                DirectoryInfo dir = new DirectoryInfo(strOtherInstallPath);
                if (strOtherInstallPath != strInstallPath && dir.Exists)
                {
                    // Recursive delete removes the folder with all its contents.
                    dir.Delete(true);
                }
            }
            catch (System.Exception )
            {
            }
		}

		protected override void OnAfterUninstall(IDictionary savedState)
		{
			base.OnAfterUninstall (savedState);
            // Any failure, including a missing INSTALLDIR giving a null path, is swallowed so
            // uninstall still completes.
            try
            {
                string strInstallPath = this.Context.Parameters["INSTALLDIR"];

                DirectoryInfo dir = new DirectoryInfo(strInstallPath);
                if (dir.Exists)
                {
                    dir.Delete(true);
                }

                // The sibling folder is removed even if the install folder was already gone.
                string strOtherInstallPath = strInstallPath.Replace("DataVS2", "SVS2");
                dir = new DirectoryInfo(strOtherInstallPath);
                if (dir.Exists)
                {
                    dir.Delete(true);
                }
            }
            catch (System.Exception )
            {
            }
		}
		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}	
			}	
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

	}
}
