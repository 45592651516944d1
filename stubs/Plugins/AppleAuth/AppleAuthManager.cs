// Stand-in of the Sign in with Apple plugin (a sign-in service that is not rebuilt): no Apple sign-in happens;
// the manager only runs the callbacks that are due, as the game's frame loop asks with Update.
using System;
using System.Collections.Generic;

namespace AppleAuth
{
    public interface IAppleAuthManager
    {
        void Update();
    }

    public class AppleAuthManager : IAppleAuthManager
    {
        readonly Queue<Action> pending = new Queue<Action>();

        public void Update() { while (pending.Count > 0) pending.Dequeue()(); }
        internal void Post(Action callback) { pending.Enqueue(callback); }
    }
}
