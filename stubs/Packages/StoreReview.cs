// Stands in for Plugin.StoreReview: the review request is shown as a line on the screen.
using System.Threading.Tasks;
using StandIns;

namespace Plugin.StoreReview
{
    public static class CrossStoreReview
    {
        public static StoreReviewImplementation Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation
    {
        public Task RequestReview(bool testMode)
        {
            HostSettings.Show("store review: requested");
            return Task.CompletedTask;
        }
    }
}
