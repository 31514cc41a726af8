/*
 * Builds display records for listed files. HRPFile turns a file name into a readable date and time
 * label and the average score into a whole-number label. It also holds metadata strings and
 * per-frame lists that the constructor leaves unset. TransparentWebView is a WebView subclass that
 * adds no members.
 */
using Xamarin.Forms;
using OxyPlot;
using System.Runtime.CompilerServices;

using System;

namespace HeartRatePlusII
{
    public class TransparentWebView : WebView { }

    public class HRPFile
    {
        public HRPFile(string fileName, string scoreAv)
        {
            FileName = fileName;
            // The score is cut at the first dot rather than rounded, so "73.6" shows as "73". A
            // null scoreAv throws.
            LabelScoreAv = Resources.AppResource.String43 + ": " + (scoreAv.Contains(".") ? scoreAv.Remove(scoreAv.IndexOf(".")) : scoreAv);
            string _fileName = fileName;

            // Everything from the first underscore on is dropped, leaving a "YYYY-MM-DD hh-mm-ss"
            // stamp. Splitting on both hyphen and space must give at least six parts, or indexing
            // throws IndexOutOfRangeException.
            if (_fileName.Contains("_"))
            {
                //2019-09-25 07-30-43_LF_L_HF_VHF_2_Displ_3_Sou_S_SM_0_Sta_I_Time_0.csv
                //2019-12-06 16-46-03_IB_Hearty_2_Displ_3_Sou_S_SM_0_Sta_I_Time_0.csv
                // remove after "_" 
                _fileName = _fileName.Remove(_fileName.IndexOf("_"));

                //2019-12-06 16-46-03
                //YYYY-MM DD HH-mm-ss
                // The date and the time may be split by a space as well as by a hyphen.
                string[] splitStr = _fileName.Split('-', ' ');
                // For example, "YYYY-MM-DD hh-mm-ss" becomes "YYYY/MM/DD hh:mm:ss".
                Name = splitStr[0] + "/" + splitStr[1] + "/" + splitStr[2] + " " + splitStr[3] + ":" + splitStr[4] + ":" + splitStr[5];
            }
            else if (!_fileName.Contains(".") & !_fileName.Contains(" "))
            {
                //2019-12-06 16-46-03
                //YYYY-MM DD HH-mm-ss
                string[] splitStr = _fileName.Split('-');
                Name = splitStr[0] + "/" + splitStr[1] + "/" + splitStr[2] + " " + splitStr[3] + ":" + splitStr[4] + ":" + splitStr[5];
            }
            else
            {
                // Any other name, such as one with an extension or a space, is shown unchanged.
                Name = _fileName;
            }
        }

        public string FileFormat;
        public string FileName { get; set; }
        public string Name { get; set; }

        public string Date;
        public string Duration;
        public string BreathType;
        public string BreathPeriod;
        public string BreathT1;
        public string BreathT2;
        public string BreathT3;
        public string BreathT4;
        public string ScoreMax;
        public string ScoreAverage;
        public string Location;
        public string LabelScoreAv { get; set; }

        /// <summary>
        /// These lists start empty; nothing in this class fills them.
        /// </summary>
        public System.Collections.Generic.List<string> FrameID = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<double> TimeStamp = new System.Collections.Generic.List<double>();
        public System.Collections.Generic.List<int> RR = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<int> BPM = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<int> Score = new System.Collections.Generic.List<int>();
    }
}
