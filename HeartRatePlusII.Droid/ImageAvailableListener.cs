/*
 * Takes each newest image from the ImageReader, averages its first plane's bytes and adds the
 * result with a running timestamp to MainActivity.AvarageRed. The timestamp is App.startDate moved
 * forward by the gap in milliseconds between this frame and the previous one, and App.contFrame
 * counts the frames.
 */
using Android.Media;
using Java.Lang;
using System;
using System.Linq;
using System.IO;
using System.Linq.Expressions;

namespace HeartRatePlusII.Droid
{
    public class ImageAvailableListener : Java.Lang.Object, ImageReader.IOnImageAvailableListener
    {
        private Android.Media.Image image;
        long timeStamp;
        int y;
        int j;
        public void OnImageAvailable(ImageReader reader)
        {

            try
            {
                image = reader.AcquireLatestImage();

                if (image != null)
                {
                    var buffer = image.GetPlanes()[0].Buffer;
                    var bytes = new byte[buffer.Capacity()];
                    buffer.Get(bytes);

                    // Image timestamps are in nanoseconds; dividing by 1,000,000 gives
                    // milliseconds.
                    timeStamp = image.Timestamp / 1000000;
                    App.timeStamFrame.Add(timeStamp);
                    if (App.contFrame > 2)
                    {
                        // Only once more than two frames are counted is the value replaced by the
                        // gap between the last two stored timestamps; a negative gap falls back to
                        // the gap before it.
                        timeStamp = System.Linq.Enumerable.Last(App.timeStamFrame) - System.Linq.Enumerable.ElementAt(App.timeStamFrame, (App.timeStamFrame.Count()) - 2);

                        if (timeStamp < 0)
                            timeStamp = System.Linq.Enumerable.ElementAt(App.timeStamFrame, (App.timeStamFrame.Count()) - 2) - System.Linq.Enumerable.ElementAt(App.timeStamFrame, (App.timeStamFrame.Count()) - 3);
                    }

                    App.startDate = App.startDate.AddMilliseconds(timeStamp);

                    MainActivity.AvarageRed.Add(new Frame(FrameLuminanzaMedia(bytes), App.startDate));
                    App.contFrame++;
                }
            }
            catch (FileNotFoundException e)
            {
            }
            catch (IOException e){ }
            finally
            {
                // The image is closed on every path so the reader's fixed image slots free up for
                // new frames.
                if (image != null)
                {
                    image.Close();
                    image.Dispose();
                }
            }
        }

        /// <summary>
        /// Mean byte value over the plane. Example: bytes {10, 20, 30} give 60 / 3 = 20.0. An empty
        /// array gives NaN.
        /// </summary>
        double FrameLuminanzaMedia(byte[] BytesY)
        {
            y = 0;
            for (j = 0; j < BytesY.Length; j++)
            {
                y = y + BytesY[j];
            }

            return (((double)y) / BytesY.Length);
        }
    }
}
