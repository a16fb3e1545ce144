/*
 * Plays a DXAnimation on the entity's scene object in fixed 30 frames-per-second steps, then tears
 * the entity down when the animation ends. Each update adds one frame length to PendingTime and
 * takes it off RemainingTime. The parallel scene-object update passes the whole pending amount to
 * Animation.Advance and clears it. Whichever path sees the end queues FinishAnimation through
 * DXGame.Current.InvokeOnStartFrame. OnSceneAdded seeds RemainingTime from the animation, so it
 * must run before the updates count down.
 */
using System;


namespace CyvaNex
{
    public class DXComponentAnimation : DXComponent
    {
        /// <summary>
        /// Milliseconds per frame at 30 frames per second, about 33.33. Both counters move by this
        /// fixed step on every update, whatever time really passed.
        /// </summary>
        const double FrameTimeLength = 1000.0 / 30.0;

        public ActionOnFinishType ActionOnFinish { get; set; }
        public double PendingTime { get; set; }
        /// <summary>
        /// Countdown copied from the animation in OnSceneAdded. For example, 90 drops to -10 on the
        /// third update, and that update schedules the finish.
        /// </summary>
        public double RemainingTime { get; set; }

        /// <summary>
        /// Set once the countdown runs out. It stops further accumulation until OnReset clears it.
        /// </summary>
        public bool Finished { get; set; }
        
        public DXAnimation Animation { get; set; }             

        /// <summary>
        /// Keeps a state assigned before a scene object exists, so OnSceneAdded can apply it later.
        /// </summary>
        DXObjectState _CurrentState;
        public DXObjectState CurrentState 
        {
            // Reads the live scene object's state, not the backing field, so it returns null
            // before a scene object exists even if a state was stored.
            get
            {
                if (Entity == null || Entity.SceneObject == null)
                    return null;

                return Entity.SceneObject.State;
            }
            // The value is always recorded, but it reaches the scene object only when one exists.
            set
            {
                if (Entity == null || Entity.SceneObject == null)
                {
                    _CurrentState = value;
                    return;
                }

                _CurrentState = value;
                Entity.SceneObject.State = value;
            }
        }

        public DXComponentAnimation()
        {
        }

        public DXComponentAnimation(DXAnimation animation, ActionOnFinishType actionOnFinish = ActionOnFinishType.None)
        {
            Animation = animation;
            ActionOnFinish = actionOnFinish;            
        }
        protected override void OnEntityAttached()
        {
            base.OnEntityAttached();
            // Time is accumulated on update and consumed by the parallel scene-object pass.
            Entity.EventOnUpdate += new Action(Entity_EventOnUpdate);
            Entity.EventOnUpdateSceneObjectParallel += new Action(Entity_EventOnUpdateSceneObjectParallel);            
        }

        protected override internal void OnSceneAdded()
        {
            base.OnSceneAdded();
            //
            if (Animation == null)
                return;
            //
            RemainingTime = Animation.RemainingTime;    
            //
            if(_CurrentState != null)
            {
                // Applies a state that was assigned before the scene object existed.
                Entity.SceneObject.State = _CurrentState;
            }
        }

        /// <summary>
        /// Detaches this component, returns the animation to DXPool, zeroes the countdown, deletes
        /// the body, then disposes or pools the entity as ActionOnFinish says. It does nothing if
        /// there is no entity.
        /// </summary>
        private void FinishAnimation()
        {            
            // Held in a local so the steps after RemoveComponent still act on the same entity.
            var e = Entity;
            if (e == null)
                return;
            //
            e.RemoveComponent(this);

            //
            var a = Animation;
            if(a != null)
            {
                DXPool.Free(a);
                // Clearing Animation makes any queued finish delegate that checks Animation !=
                // null skip its work.
                Animation = null;
            }
            RemainingTime = 0;
            //
            e.DeleteBodySafe();
            //
            if (ActionOnFinish == ActionOnFinishType.DisposeEntity)
            {
                e.Dispose();
            }                
            //
            if (ActionOnFinish == ActionOnFinishType.DisposeEntityToPool)
            {
                DXEntityPool.Free(e);     
            }
        }
        void Entity_EventOnUpdateSceneObjectParallel()
        {
            // Nothing to apply when no time has accumulated since the last pass.
            if (Animation == null || PendingTime == 0)
                return;            
            //
            if (Animation.Finished || Animation.CurrentObject != null)
            {
                return;
            }
            // Applies all pending time in one step. Three updates between passes advance by about
            // 100 ms at once. If the pass is skipped above, PendingTime keeps growing.
            Animation.Advance(Entity.SceneObject, Entity.SceneObject.State, PendingTime);
            PendingTime = 0;            
            //
            if (Animation.Finished)
            {
                // Finishing is deferred to the start of a frame. The delegate rechecks Animation
                // because the update path may already have finished and cleared it.
                DXGame.Current.InvokeOnStartFrame(
                    delegate
                    {                        
                        {
                            if (Animation != null)
                            {
                                FinishAnimation();                                
                            }
                        }
                    }
                    );
            }                        
        }
        void Entity_EventOnUpdate()
        {
            if (Finished)
                return;
            //
            var anim = Animation;
            //
            if (anim == null || anim.Finished)
                return;

            //
            PendingTime += FrameTimeLength;
            RemainingTime -= FrameTimeLength;
            //
            if (RemainingTime <= 0)
            {                
                //finish!
                Finished = true;
                //
                DXGame.Current.InvokeOnStartFrame(
                    delegate
                    {
                        // The delegate runs later, so the entity or its scene object may be gone
                        // by then.
                        var obj = Entity?.SceneObject;
                        //
                        if (anim != null && anim.Finished == false && obj!=null)
                        {                   
                            // Flushes the last pending time, then finishes. If the parallel pass
                            // already finished the animation, this is skipped and that path's own
                            // queued finish runs instead.
                            anim.Advance(obj, obj.State, PendingTime);
                            FinishAnimation();
                        }
                    }
                    );                
            }
        }

        /// <summary>
        /// Clears every field, so a pooled instance starts with no animation and no pending time.
        /// </summary>
        protected override internal void OnReset()
        {
            base.OnReset();

            Finished = false;
            ActionOnFinish = ActionOnFinishType.None;
            PendingTime = 0;
            RemainingTime = 0;
            Animation = null;
            _CurrentState = null;
        }

        /// <summary>
        /// None only deletes the body; DisposeEntity also disposes the entity; DisposeEntityToPool
        /// hands it to DXEntityPool.
        /// </summary>
        public enum ActionOnFinishType
        {
            None,
            DisposeEntity,
            DisposeEntityToPool
        }
    };
};
