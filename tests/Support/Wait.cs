using System;
using System.Threading.Tasks;

namespace aTubeCatcher.Tests
{
    static class Wait
    {
        /// <summary>Polls until the condition holds; false when it has not within 30 s.</summary>
        public static async Task<bool> Until(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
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
