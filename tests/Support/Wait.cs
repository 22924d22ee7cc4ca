using System;
using System.Threading.Tasks;

namespace aTubeCatcher.Tests
{
    static class Wait
    {
        /// <summary>Polls until the condition holds; false when it has not within the time.</summary>
        public static async Task<bool> Until(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                await Task.Delay(50);
            }
            return true;
        }
    }
}
