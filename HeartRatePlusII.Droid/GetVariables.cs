/*
 * Stores app settings as strings in a private SharedPreferences file named HeartRate, through one
 * static preferences object and one shared editor. Each save commits at once, and reads go
 * straight to the preferences. The class also answers platform questions with fixed Android
 * values: an asset base URL, asset file text, false for the iOS checks and the documents folder.
 */
using Android.Content;
using System;
using System.IO;

namespace HeartRatePlusII.Droid
{
	public class GetVariables : IGetVariables
	{
        /// <summary>
        /// Static, so every instance reads and writes the same preferences file and editor.
        /// </summary>
        public static ISharedPreferences mSharedPrefs = Android.App.Application.Context.GetSharedPreferences("HeartRate", FileCreationMode.Private);
		public static ISharedPreferencesEditor mPrefsEditor = mSharedPrefs.Edit();

        public void SaveVariable(string key, string value)
		{
			mPrefsEditor.PutString(key, value);
            // Commit writes synchronously, so a value saved here is readable right after the call.
            mPrefsEditor.Commit();
		}

		public string GetVariable(string key)
		{
			// Gives null for a key that was never saved.
			return mSharedPrefs.GetString(key, null);	
		}

        public string GetBaseResourcesFolder()
        {
             return "file:///android_asset/";
        }

        /// <summary>
        /// On failure it returns the exception message in place of the page text, so callers get a
        /// string either way.
        /// </summary>
        public string GetHtmlPage(string path)
        {
            try
            {
                //Path per Android asset
                using (var streamReader = new StreamReader(Android.App.Application.Context.Assets.Open(path)))
                {
                    return streamReader.ReadToEnd();
                }
            }
            catch (FileNotFoundException e)
            {
                return e.Message;
            }
            catch (Exception E)
            {
                return E.Message;
            }
        }

        public bool iOSVersion11()
        {
            return false;
        }
        public bool IsIphoneXDevices()
        {
            return false;
        }

        public void closeApplication()
        {
        }

        public string DirettorioDB
        {
            get
            {
                return Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            }
        }

        public void SaveCicloRespiro(string value)
        {
            mPrefsEditor.PutString("CicloRespiro", value);
            mPrefsEditor.Commit();
        }

        public String GetCicloRespiro()
        {
            // Gives an empty string when no cycle has been saved.
            return mSharedPrefs.GetString("CicloRespiro", "");
        }

        public void SaveCicloRespiroPersonalizzato(int inspirazione, int pausa1, int espirazione, int pausa2)
        {

            mPrefsEditor.PutString("InspirazionePers", Convert.ToString(inspirazione));
            mPrefsEditor.PutString("Pausa1Pers", Convert.ToString(pausa1));
            mPrefsEditor.PutString("EspirazionePers", Convert.ToString(espirazione));
            mPrefsEditor.PutString("Pausa2Pers", Convert.ToString(pausa2));
            mPrefsEditor.Commit();
        }

        /// <summary>
        /// Reads back the four values saved by SaveCicloRespiroPersonalizzato, in the same order.
        /// Missing keys read as "0". The values go through Convert.ToInt16, so only stored values
        /// in the Int16 range parse; others throw. Example: saved 4, 2, 6, 2 gives [4, 2, 6, 2].
        /// </summary>
        public int[] GetCicloRespiroPersonalizzato()
        {
            int[] TempoRespiro = new int[4];

            TempoRespiro[0] = Convert.ToInt16(mSharedPrefs.GetString("InspirazionePers", "0"));
            TempoRespiro[1] = Convert.ToInt16(mSharedPrefs.GetString("Pausa1Pers", "0"));
            TempoRespiro[2] = Convert.ToInt16(mSharedPrefs.GetString("EspirazionePers", "0"));
            TempoRespiro[3] = Convert.ToInt16(mSharedPrefs.GetString("Pausa2Pers", "0"));


            return TempoRespiro;
        }

    }
}
