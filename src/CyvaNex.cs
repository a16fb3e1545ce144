/*
 * Queues actions from any thread so they can run later in one batch, and keeps a shared world
 * settings object behind a static property.
 */
using System;
using System.Collections.Concurrent;

namespace CyvaNex { 
    public class DXPostMethodManager{
        /// <summary>
        /// A concurrent queue lets callers enqueue on any thread while another thread drains it.
        /// </summary>
        private ConcurrentQueue<Action> _PendingMethods = new ConcurrentQueue<Action>();

        public DXPostMethodManager()
        {
        }

        public void Invoke(Action method){
            _PendingMethods.Enqueue(method);
        }

        public void ExecuteAll(){
            Action method;
            
            // The loop stops once the queue is empty, so actions added while it runs, even by a
            // running action, also run in this pass.
            while(_PendingMethods.TryDequeue(out method))
                method();
        }

        public void Clear(){
            Action method;
            // Throws away each pending action without running it.
            while(_PendingMethods.TryDequeue(out method)){}
        }
    }

    public class DXWorldConfiguration{
        /// <summary>
        /// This stays null until something assigns it.
        /// </summary>
        public static DXWorldConfiguration Current { get; set; }
        public int NCells { get; set; }
          
        public DXWorldConfiguration()
        {
        }
    }
}
