using System.Collections.Generic;
using CyvaNex;
using Xunit;

namespace CyvaNex.Tests
{
    public class PostMethodTests
    {
        [Fact]
        public void ExecuteAll_RunsPostedActionsOnceInOrder_IncludingOnesPostedWhileRunning()
        {
            var manager = new DXPostMethodManager();
            var log = new List<string>();
            manager.Invoke(() => log.Add("a"));
            manager.Invoke(() => { log.Add("b"); manager.Invoke(() => log.Add("c")); });

            manager.ExecuteAll();
            manager.ExecuteAll();

            Assert.Equal(new[] { "a", "b", "c" }, log);
        }

        [Fact]
        public void Clear_DropsPendingActions()
        {
            var manager = new DXPostMethodManager();
            var ran = false;
            manager.Invoke(() => ran = true);

            manager.Clear();
            manager.ExecuteAll();

            Assert.False(ran);
        }
    }
}
