using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Downloader
{
	public class NonWritableItemsType
	{
		public string PrefFIlePathAndName = "";
		public string PrefFIlePathOnly = "";
	}   

	/// <summary>
	/// Every serializable field is written by Save; changing the field layout should go with a
	/// FileVersion change.
	/// </summary>
	[Serializable()]
	public class BaseAppPrefs
	{
		public int	FileVersion;

		// These items will not be serialized
		[NonSerialized] public NonWritableItemsType NonWritableItems = new NonWritableItemsType();

		public BaseAppPrefs(string CompanyName, string AppName, string FileName)
		{
			// Per-user folder under LocalApplicationData, ending in a backslash so file names can
			// be appended directly.
			NonWritableItems.PrefFIlePathOnly =	System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
				+ @"\" + CompanyName + @"\" + AppName + @"\";

			NonWritableItems.PrefFIlePathAndName = NonWritableItems.PrefFIlePathOnly + FileName;

		}

		public BaseAppPrefs()
		{
		}

		public void CreateAuxFile(string FileName)
		{
			// Creates an empty marker file in the prefs folder, overwriting any existing one.
			System.IO.File.Create(NonWritableItems.PrefFIlePathOnly + FileName).Close();
		}

		public bool AuxFileExists(string FileName)
		{
			return System.IO.File.Exists(NonWritableItems.PrefFIlePathOnly + FileName);
		}

		public virtual void Load_LL(bool ExistingFile)
		{
		}


		// We are going to pass in a copy of the class to be loaded		
		public static bool Load(ref AppPrefs tPref)
		{
			FileStream			fs = null;
			bool				Result = false;
			NonWritableItemsType tNonWritableItems = tPref.NonWritableItems;

			try
			{
				// Open the file
				fs = File.OpenRead(tPref.NonWritableItems.PrefFIlePathAndName);
                
				// Create a BinaryFormatter object to perform the deserialization.
				BinaryFormatter bf1 = new BinaryFormatter();

				// Get the file version number
				// The whole object is read once only to compare FileVersion, then the file is read
				// again into tPref.
				AppPrefs fPref = (AppPrefs)bf1.Deserialize(fs);
				fs.Close();

				// Only load if it is the same file version
				if (fPref.FileVersion == tPref.FileVersion)
				{
					// Open the file
					fs = File.OpenRead(tPref.NonWritableItems.PrefFIlePathAndName);
                
					// Create a BinaryFormatter object to perform the deserialization.
					BinaryFormatter bf = new BinaryFormatter();

					// Read back everything
					tPref = (AppPrefs)bf.Deserialize(fs);
					// Deserialize builds a new object whose non-serialized NonWritableItems is
					// null, so the paths captured before the read are put back.
					tPref.NonWritableItems = tNonWritableItems;
					fs.Close();
					Result = true;
				}
			}
			catch
			{
				// fs is still null if OpenRead threw, so Close can throw here as well; that
				// exception is swallowed.
				try
				{
					fs.Close();
				}
				catch
				{
				}
			}
			// Load the local sub-class values		
			tPref.Load_LL(Result);
			// Returns false when the file is missing, unreadable or of a different version; tPref
			// keeps its constructor values in that case.
			return(Result);

		}

		public static void Save(BaseAppPrefs tPref)
		{
			// Get the pref path from our preference class
			string FolderPath = Path.GetDirectoryName(tPref.NonWritableItems.PrefFIlePathAndName);
            
			// If the folder doesn't exist - create it
			if (Directory.Exists(FolderPath) == false)
			{
				Directory.CreateDirectory(FolderPath);
			}

			//  Open a file and serialize the object into it in binary format. 
			FileStream		fs = File.Create(tPref.NonWritableItems.PrefFIlePathAndName);
			BinaryFormatter bf = new BinaryFormatter();
			// Serializes the runtime type, so an AppPrefs passed in is written with all of its
			// fields.
			bf.Serialize(fs, tPref);
			fs.Close();
		}
	}
}
