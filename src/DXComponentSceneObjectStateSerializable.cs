/*
 * Keeps the entity's scene object state in a property so that it is saved with the entity and put
 * back onto the scene object once that object is created.
 */
using System.ComponentModel;

namespace CyvaNex
{
    public class DXComponentSceneObjectStateSerializable : DXComponent
    {
        public override DXTypeOfComponentAvailability Availability
        {
	        get { return DXTypeOfComponentAvailability.Always; }
        }

        public override string Description
        {
            get { return "The scene object state will be saved with the entity."; }
        }

        private DXObjectState _State;

        [Browsable(false)]
        public DXObjectState ObjectState 
        { 
            get 
            {
                // While a scene object exists, the live state is returned so a save captures
                // current values; otherwise the last assigned one. Needs an attached entity.
                if (Entity.SceneObject != null)
                {
                    return Entity.SceneObjectState;
                }
                return _State;
            }
            set
            {
                _State = value;
                if (Entity != null)
                {
                    Entity.SceneObjectState = value;
                }
            }
        }

        protected internal override void OnCreateSceneObject(DXObjectState state)
        {
            base.OnCreateSceneObject(state);
            // Replaces the default state with a loaded one once the scene object exists.
            if (_State != null)
            {
                Entity.SceneObjectState = _State;
            }
        }
    }
}
