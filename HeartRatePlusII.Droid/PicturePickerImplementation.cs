/*
 * Launches a system chooser for any image type through the activity in StatusBar.Activity, and
 * returns the task of a completion source kept on that activity.
 */
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using HeartRatePlusII.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(PicturePickerImplementation))]
namespace HeartRatePlusII.Droid
{
    public class PicturePickerImplementation : IPicturePicker
    {

        public Task<Stream> GetImageStreamAsync()
        {
            Intent intent = new Intent();
            intent.SetType("image/*");
            intent.SetAction(Intent.ActionGetContent);
            var activity = StatusBar.Activity as MainActivity;
            activity.StartActivityForResult(Intent.CreateChooser(intent, "Select Picture"), MainActivity.PickImageId);

            // Each call replaces any earlier completion source, so the returned task belongs to
            // this request only.
            activity.PickImageTaskCompletionSource = new TaskCompletionSource<System.IO.Stream>();
            return activity.PickImageTaskCompletionSource.Task;
        }
    }
}
