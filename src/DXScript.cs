using System;
using System.Collections.Generic;
using System.Linq;


using CyvaNex;

namespace CyvaNex
{
    /// <summary>
    /// A tree of timed sequences. Each node runs its own animations once its delay has elapsed. It
    /// then advances its children together and, after they all finish, its next script. Parent
    /// links are set only through NextScript and AddChild, so each script has at most one parent.
    /// </summary>
    public class DXScript : ICloneable
    {

        #region Delegates and Events

        /// <summary>
        /// Signature shared by the started, own-animation-finished and script-finished events.
        /// </summary>
        public delegate void Delegate_Script(DXScript script);

        /// <summary>
        /// Event that tells when the full script has been finished
        /// </summary>
        public event Delegate_Script OnScriptFinished;
        /// <summary>
        /// Event tells when the script has been started.
        /// </summary>
        public event Delegate_Script OnScriptStarted;
        /// <summary>
        /// Event that tells when this script's animation has been finished (not the children)
        /// </summary>
        public event Delegate_Script OnOwnAnimationFinished;

        #endregion

        #region Properties

        /// <summary>
        /// My direct parent in the scripts tree.
        /// </summary>
        private DXScript _Parent;
        /// <summary>
        /// My direct parent in the scripts tree.
        /// </summary>
        public DXScript Parent { get { return _Parent; } }
        /// <summary>
        /// the id of the script
        /// </summary>
        private string _ID = "";
        /// <summary>
        /// the id of the script
        /// </summary>
        public string ID { get { return _ID; } set { _ID = value; } }

        /// <summary>
        /// The animations for our objects modelated by this script.
        /// </summary>
        private Dictionary<DXObject, DXAnimation> _Animations = new Dictionary<DXObject, DXAnimation>();
        /// <summary>
        /// The animations for our objects modelated by this script.
        /// </summary>
        public Dictionary<DXObject, DXAnimation> Animations { get { return _Animations; } set { _Animations = value; } }

        /// <summary>
        /// Objetos que se añadirán a la escena (con su padre) cuando se ejecute este script.
        /// </summary>
        private Dictionary<DXObject, DXObject> _ObjectsToAdd = new Dictionary<DXObject, DXObject>();
        /// <summary>
        /// Objetos que se añadirán a la escena (con su padre) cuando se ejecute este script.
        /// </summary>
        public Dictionary<DXObject, DXObject> ObjectsToAdd { get { return _ObjectsToAdd; } set { _ObjectsToAdd = value; } }

        /// <summary>
        /// Objetos que se eliminaran de la escena una vez finalizado el script.
        /// </summary>
        public List<DXObject> ObjectsToRemoveWhenFinish { get; set; }
        /// <summary>
        /// Objetos que se eliminaran de la escena una vez finalizada la animación del script.
        /// </summary>
        public List<DXObject> ObjectsToRemoveWhenOwnAnimationFinish { get; set; }

        /// <summary>
        /// Retraso en milisegundos antes de mostrar este script por pantalla, de comenzar su animación.
        /// </summary>
        private int _Delay;
        /// <summary>
        /// Retraso en milisegundos antes de mostrar este script por pantalla, de comenzar su animación.
        /// </summary>
        public int Delay { get { return _Delay; } set { _Delay = value; } }

        /// <summary>
        /// The main animation for our main object modelated by this script.
        /// </summary>
        public DXAnimation Animation { get { return _Animations.Count == 0 ? null : _Animations.First().Value; } }
        /// <summary>
        /// The main object modelated by this script.
        /// </summary>
        public DXObject Object { get { return _Animations.Count == 0 ? null : _Animations.First().Key; } }

        /// <summary>
        /// El sonido que se debe de reproducir al mostrarse este script.
        /// </summary>
        private string _Sound;
        /// <summary>
        /// El sonido que se debe de reproducir al mostrarse este script.
        /// </summary>
        public string Sound { get { return _Sound; } set { _Sound = value; } }

        /// <summary>
        /// El id del sonido que se está reproduciendo.
        /// </summary>
        private int? _IDSound;

        /// <summary>
        /// Determina si el sonido se debe de reproducir en bucle.
        /// </summary>
        private bool _SoundLoop;
        /// <summary>
        /// Determina si el sonido se debe de reproducir en bucle.
        /// </summary>
        public bool SoundLoop { get { return _SoundLoop; } set { _SoundLoop = value; } }

        /// <summary>
        /// Script que debe de comenzar al terminar este script.
        /// </summary>
        private DXScript _NextScript;
        /// <summary>
        /// Script que debe de comenzar al terminar este script.
        /// </summary>
        public DXScript NextScript
        {
            // The setter takes ownership by setting _Parent on the new value. Assigning null
            // detaches the field only, and the old next script keeps this script as its parent.
            get { return _NextScript; }
            set
            {
                // Null clears the link without the descendant and parent checks.
                if (value == null) {
                    _NextScript = null;
                    return;
                }

                //IMPORTANTE!!!!! - No se puede poner como siguiente de un script otro script que esté alimentado por este script porque daría una referencia circular.

                if (AllDescendants.Contains(value))
                    throw new Exception("NextScript is in descendands of the script");

                //El script no puede tener otro script padre.
                if (value.Parent != null)
                    throw new Exception("NextScript already has a parent.");

               // The checks above keep the tree acyclic. A script that already descends from this
               // one, or that has another parent, would be reachable twice and advanced or
               // finalized twice.
               _NextScript = value;
                _NextScript._Parent = this;
            }
        }

        /// <summary>
        /// Determina si el sonido se debe de parar al finalizar el script.
        /// </summary>
        private bool _StopSoundOnFinish;
        /// <summary>
        /// Determina si el sonido se debe de parar al finalizar el script.
        /// </summary>
        public bool StopSoundOnFinish { get { return _StopSoundOnFinish; } set { _StopSoundOnFinish = value; } }
        /// <summary>
        /// Fade time for sound.
        /// </summary>
        private int _SoundFadeTime;
        /// <summary>
        /// Fade time for sound.
        /// </summary>
        public int SoundFadeTime { get { return _SoundFadeTime; } set { _SoundFadeTime = value; } }

        /// <summary>
        /// Indica si se ha mostrado ya el script.
        /// </summary>
        private bool _Started;

        /// <summary>
        /// Guards against running PerformFinalization more than once per start. Start clears it.
        /// </summary>
        private bool _IsOnFinishedScriptInvoked;
         
        /// <summary>
        /// True from Start until the first unpaused advance past the delay. That advance plays the
        /// sound and raises OnScriptStarted, and it adds ObjectsToAdd unless the script is already
        /// finished.
        /// </summary>
        private bool _FirstAdvanceAfterDelay;
        /// <summary>
        /// Shared by Advance and PerformFinalization so that OnOwnAnimationFinished fires at most
        /// once per start.
        /// </summary>
        private bool _IsOnFinishedOwnAnimationInvoked;

        /// <summary>
        /// Los scripts secundarios que comienzan a la vez que éste cuando éste se muestra.
        /// </summary>
        private List<DXScript> _Children = new List<DXScript>();
        /// <summary>
        /// Los scripts secundarios que comienzan a la vez que éste cuando éste se muestra.
        /// </summary>
        public IEnumerable<DXScript> Children { get { return _Children; } }

        /// <summary>
        /// Indica si este script debe esperar a completar su animación y los scripts 
        /// secundarios como sus hijos y su siguiente script para considerarse finalizado.
        /// </summary>
        private bool _WaitUntilIsFinished = true;
        /// <summary>
        /// Indica si este script debe esperar a completar su animación y los scripts 
        /// secundarios como sus hijos y su siguiente script para considerarse finalizado.
        /// </summary>
        public bool WaitUntilIsFinished { get { return _WaitUntilIsFinished; } set { _WaitUntilIsFinished = value; } }

        /// <summary>
        /// The max duration the script will have to take. If it does not end after it, it will be forced to end.
        /// </summary>
        public int? MaxDuration { get { return _MaxDuration; } set { _MaxDuration = value; } }
        /// <summary>
        /// The max duration the script will have to take. If it does not end after it, it will be forced to end.
        /// </summary>
        private int? _MaxDuration = null;

        /// <summary>
        /// Flag used to know if the script execution is affected by the game speed configuration.
        /// </summary>
        public bool FollowGameSpeed { get; set; }

        /// <summary>
        /// Duración de la animación de este script sin tener en cuenta los hijos ni el 
        /// script siguiente.
        /// </summary>
        public int OwnAnimationDuration
        {
            // A script with no animations has zero own duration, so it counts as finished at once
            // after its delay.
            get
            {
                if (Animations.Count == 0)
                    return 0;
                else
                    return Animations.Values.Max(a => a.TotalDuration);
            }
        }
        /// <summary>
        /// Duraciòn total de este script, incluyendo su animaciòn, la de sus hijos y la del siguiente script.
        /// </summary>
        public int TotalDuration
        {
            // Delay is not part of this sum, even though the comment below mentions it. Example:
            // own animation 500, next script 300, children 200 and 400 gives 500 + 300 + 400 =
            // 1200. A MaxDuration of 1000 would cap that at 1000.
            get
            {

                //Si no afecta el esperar a que termine, la duración es 0.
                if (!WaitUntilIsFinished)
                    return 0;

                // Starts from the longest of the script's animations, since they run in parallel.
                int d = OwnAnimationDuration;

                //Añadimos la duración de la animación del siguiente script del script actual.
                //Cuando termine la animación actual, habrá que esperar a que se 
                //complete el siguiente.
                if (_NextScript != null)
                    d += _NextScript.TotalDuration;

                //El tiempo total del script se determina por 
                //el tiempo de espera hasta mostrar, el tiempo de 
                //animación, y el de sus hijos.
                if (_Children.Count() > 0)
                    d += _Children.Max(s => s.TotalDuration);

                //Si el script tiene un duración màxima y es menor que el tiempo
                //rellenado en el script, se devuelve èsta.
                if (_MaxDuration.HasValue)
                    d = Math.Min(d, _MaxDuration.Value);

                // Children that do not wait report 0, so they never lengthen the parent.
                return d;
            }
        }

        /// <summary>
        /// Indica si el script ya ha sido iniciado.
        /// </summary>
        public bool Started { get { return _Started; } }
        /// <summary>
        /// Indica si el script ya ha finalizado entero, esperando a que terminen los hijos y el siguiente.
        /// </summary>
        public bool Finished
        {
            // Order matters. MaxDuration overrides every other condition, including unfinished
            // children and the start event.
            get
            {
                // A script that has never been started is never finished, whatever its durations.
                if (!_Started)
                    return false;

                //Si ha pasado su tiempo máximo de ejecución, ha terminado.
                if (_MaxDuration != null && _CurrentTime >= _MaxDuration)
                    return true;

                // Measured against _CurrentTime, which includes the delay. A MaxDuration shorter
                // than Delay therefore ends the script before it shows.
                if (!OwnAnimationsFinished)
                    return false;

                //comprueba si los hijos han finalizado todos
                if (!AllChildrenFinished)
                    return false;

                // Prevents reporting finished before the delay has elapsed and the start event has
                // fired, which matters for scripts with no animation.
                if(!_IsOnStartScriptInvoked)
                    return false;

                //Si hay siguiente script comprobamos si ha finalizado.
                if (_NextScript != null && !_NextScript.Finished)
                    return false;

                // Children with WaitUntilIsFinished false are ignored here through
                // AllChildrenFinished.
                return true;
            }
        }
        
        /// <summary>
        /// Determines if the script and all its objects are paused.
        /// </summary>
        private bool _Paused;
        /// <summary>
        /// Determines if the script and all its objects are paused.
        /// </summary>
        public bool Paused
        {
            // Pausing propagates through the whole subtree, both to the animations and to the
            // children and next script.
            get { return _Paused; }
            set
            {
                // The equality check avoids re-walking the subtree when the value does not change.
                if(_Paused != value)
                {
                    _Paused = value;

                    // Null animation values would throw here. Other members skip them.
                    foreach(var anim in _Animations)
                        anim.Value.Paused = value;

                    foreach (DXScript scr in _Children)
                        scr.Paused = value;

                    if (_NextScript != null)
                        _NextScript.Paused = value;
                }
            }
        }

        /// <summary>
        /// All animations inside this script.
        /// Return enumeration of the animations structure of this script object.
        /// </summary>
        public IEnumerable<DXAnimation> AllAnimations
        {
            get
            {
                // Union removes duplicate animation instances shared across the tree, and the
                // sequence is evaluated lazily on each enumeration.
                IEnumerable<DXAnimation> lElements = _Animations.Select(a => a.Value);

                if (_NextScript != null)
                    lElements = lElements.Union(_NextScript.AllAnimations);

                foreach (DXScript scr in _Children)
                    lElements = lElements.Union(scr.AllAnimations);

                return lElements;
            }
        }
        /// <summary>
        /// All objects inside this script.
        /// Return enumeration of the object structure of this script.
        /// </summary>
        public IEnumerable<DXObject> AllObjects
        {
            // Same recursive, deduplicated and lazy walk as AllAnimations, but over the animated
            // objects.
            get
            {
                IEnumerable<DXObject> lElements = _Animations.Select(a => a.Key);

                if (_NextScript != null)
                    lElements = lElements.Union(_NextScript.AllObjects);

                foreach (DXScript scr in _Children)
                    lElements = lElements.Union(scr.AllObjects);

                return lElements;
            }
        }
        /// <summary>
        /// Indica si el script está en ejecución y por tanto se untilizar en el proceso de renderizado.
        /// </summary>
        public bool IsExecuting
        {
            // Finished is recomputed recursively on each call.
            get
            {
                return Started && !Finished;
            }
        }

        /// <summary>
        /// Indica si la animación principal de este script ha finalizado.
        /// Devuelve siempre true si no tiene animación esta misma (principal).
        /// </summary>
        public bool OwnAnimationsFinished
        {
            // Null animations count as finished, and an empty dictionary yields true.
            get
            {
                foreach(var animation in _Animations)
                    if (animation.Value != null && !animation.Value.Finished)
                        return false;
                return true;
            }
        }
        /// <summary>
        /// Indica si todos los scripts hijos ya han terminado.
        /// </summary>
        public bool AllChildrenFinished
        {
            // Children with WaitUntilIsFinished false never block this.
            get
            {
                if (Children.Any(s => s.WaitUntilIsFinished && !s.Finished))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Current internal time for the script.
        /// </summary>
        private double _CurrentTime;
        /// <summary>
        /// Current internal time for the script.
        /// </summary>
        public double CurrentTime { get { return _CurrentTime; } }
        /// <summary>
        /// An object to use with this script to act as the camera when running the script. For example to follow the character round in the scene while it attacks.
        /// </summary>
        public DXObject CameraObject { get; set; }
        /// <summary>
        /// Allows to start the script with some advance.
        /// </summary>
        public int StartingTime { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Delegates to the full constructor, with no delay, no animation and no next script.
        /// </summary>
        public DXScript(string id)
            : this(id, 0, null, null, null)
        { }
        public DXScript(string id, int delay)
            : this(id, delay, null, null, null)
        { }
        public DXScript(string id, int delay, DXObject o, DXAnimation animation)
            : this(id, delay, o, animation, null)
        { }

        /// <summary>
        /// The object and animation are added only when both are non-null. The next script goes
        /// through the NextScript setter, so its parent checks apply.
        /// </summary>
        public DXScript(string id, int delay, DXObject o, DXAnimation animation, DXScript nextScript)
        {
            _ID = id;
            _Delay = delay;
            ObjectsToRemoveWhenFinish = new List<DXObject>();
            ObjectsToRemoveWhenOwnAnimationFinish = new List<DXObject>();
            
            if (o != null && animation != null)
                Animations.Add(o, animation);
            
            NextScript = nextScript;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts the script immediately. Used for scripts that does not have delay to be started or can start manually by programming.
        /// </summary>
        public void Start()
        {
            // Resets the per-run event flags so that a restarted script fires its events again.
            _Started = true;
            _IsOnFinishedScriptInvoked = false;
            _IsOnFinishedOwnAnimationInvoked = false;
            _IsOnStartScriptInvoked = false;
            _FirstAdvanceAfterDelay = true;

            //If starting time is specified, we must advance the script to change its presentation to the given time.
            if (StartingTime > 0)
            {
                // StartingTime is an absolute offset, so game speed is disabled while jumping
                // ahead and restored afterwards. Animations are advanced directly, because the
                // second argument is true.
                var prevFollowGameSpeed = FollowGameSpeed;
                FollowGameSpeed = false;
                Advance(StartingTime, true);
                FollowGameSpeed = prevFollowGameSpeed;
            }
        }

        /// <summary>
        /// Resets the script almost to the first state. The object is advanced to the 0 position, but the script is not started because
        /// in some cases it is null.
        /// </summary>
        public void Reset()
        {
            // A script that was never started has nothing to reset. Its children and next script
            // are then skipped too, even if they were started separately.
            if (!_Started)
                return;

            // The event flags are left as they are; Start clears them.
            _Started = false;
            _FirstAdvanceAfterDelay = true;
            _CurrentTime = 0;

            //Reset the children scripts
            foreach (DXScript scr in _Children)         
                scr.Reset();
            
            //Reset the next script.
            if (_NextScript != null)
                _NextScript.Reset();
        }


        /// <summary>
        /// Allows to appen a new script at the end of the existing one (as the next script). It is recursive, so it will be appended at the end of the chain.
        /// </summary>
        /// <param name="script">The script to append.</param>
        
        public void AddNextScript(DXScript script)
        {
            // LastNextScript is already the tail, so the recursive call on it sets that script's
            // NextScript.
            var last = LastNextScript;
            if (last != null)
                last.AddNextScript(script);
            else
                NextScript = script;
        }

        /// <summary>
        /// Allows to add a script as a children of this one. The script must not have any parent. 
        /// This allows to create parallel or other complex scenarios.
        /// The script added will be advanced at same time than this one.
        /// To make a script start when the parent finishes, use the NextScript property.
        /// </summary>
        /// <param name="script"></param>
        public void AddChild(DXScript script)
        {
            // One parent per script, as in NextScript. Unlike NextScript, this does not check for
            // cycles.
            if (script._Parent != null)
                throw new Exception("The script to add, already has a parent.");

            // The child keeps its own FollowGameSpeed until its parent first starts it in Advance.
            _Children.Add(script);
            script._Parent = this;
        }
        
        /// <summary>
        /// Performs script finalization when it's done. This method must be called before the script is removed and the children has finished too.
        /// </summary>
        internal void PerformFinalization()
        {
            // Runs once per start. Afterwards the flag makes every later call a no-op.
            if (_IsOnFinishedScriptInvoked) return;

            //If it has uses a camera object and it is now the camera object that the scene is using, then remove the relationship from the scene. 
            //The scene will have null camera object again.
            if (CameraObject != null && CameraObject.Scene != null && CameraObject.Scene.CameraObject == CameraObject)
                CameraObject.Scene.CameraObject = null;
            
            //Si hay un sonido id, lo paramos (depende del flag _StopSoundOnFinish que el cliente del motor pone o no en el script)
            if (_IDSound != null && _StopSoundOnFinish)
                DXSoundSystem.StopSound((int)_IDSound, _SoundFadeTime);

            //Finalizamos los scripts secundarios
            foreach (DXScript scr in Children)
            {
                // Children that never started are started and advanced by 0 so their start state
                // is applied before they are finalized. With a positive delay, Advance(0) returns
                // before anything is shown.
                if (!scr.Started)
                {
                    scr.Start();
                    scr.Advance(0);
                }
                // Finalization cascades through children and next script. Objects queued anywhere
                // in the subtree are removed even if their script never ran.
                if (!scr._IsOnFinishedScriptInvoked) scr.PerformFinalization();
            }

            //Si lo hay, Finalizamos el siguiente script
            if (_NextScript != null && !_NextScript._IsOnFinishedScriptInvoked)
                _NextScript.PerformFinalization();
            
            //Eliminamos los objetos que se han de eliminar cuando el script termina.
            foreach (DXObject o in ObjectsToRemoveWhenFinish)
                if (o.Scene != null)
                    o.Scene.RemoveObject(o);

            // Cleared so that a restarted script does not remove the objects again.
            ObjectsToRemoveWhenFinish.Clear();
            
            //Eliminamos los objetos que se han de eliminar cuando la animación del script termina.
            foreach (DXObject o in ObjectsToRemoveWhenOwnAnimationFinish)
                if (o.Scene != null)
                    o.Scene.RemoveObject(o);

            // The own-animation list may already be empty, because Advance clears it when the own
            // animation ends.
            ObjectsToRemoveWhenOwnAnimationFinish.Clear();

            //Lanzamos los eventos que han de lanzarse.
            if (!_IsOnFinishedOwnAnimationInvoked && OnOwnAnimationFinished != null)
                OnOwnAnimationFinished(this);
            // The own-animation event fires before the script-finished event, even when the script
            // is force-finished early.
            _IsOnFinishedOwnAnimationInvoked = true;

            if (!_IsOnFinishedScriptInvoked && OnScriptFinished != null)
                OnScriptFinished(this);
            _IsOnFinishedScriptInvoked = true;

        }

        /// <summary>
        /// Copies the objects to add to the to the current scene.
        /// </summary>
        private void AddObjectsFromScript()
        {
            #region Mostramos los objetos que previamente no se han añadido ŕ la escena
            
            //Añadimos a la escena aquellos objetos que no pertenezcan aún a ella.
            foreach (KeyValuePair<DXObject, DXObject> pair in _ObjectsToAdd)
            {
                // Objects already in a scene are skipped, so re-running a script does not re-add
                // them.
                if (pair.Key.Scene == null)
                {
                    // A null parent means the object goes to the current scene's root.
                    if (pair.Value == null)
                        DXScene.Current.AddObject(pair.Key);
                    else if (pair.Key.Parent != pair.Value)
                    {
                        // The object is detached first so that it ends up under exactly one
                        // parent.
                        pair.Key.RemoveFromParent();
                        pair.Value.AddObject(pair.Key);
                    }
                }
            }

            #endregion

        }

        /// <summary>
        /// Advances the animations of the script.
        /// </summary>
        private void AdvanceAnimations(double advance, bool advanceAnimations = true)
        {
            #region Procesamos la animación

            //Volvemos a nivelar la animación especificada en el script con la que actualmente
            //esté usando el objeto ya que éste la puede haber cambiado.
            //Si el objeto es nulo no se hará nada con él.
            //Además actualizamos el estado del objeto con la animación.
            foreach (KeyValuePair<DXObject, DXAnimation> pair in _Animations)
            {

                // Null keys or values are skipped.
                if (pair.Key != null && pair.Value != null)
                {
                    //Assign the object to the animation.
                    DXAnimation prevAnimation = pair.Key.Animation;

                    // The script's animation replaces the object's current one, so it is the one
                    // advanced or configured below from the first frame on.
                    if (prevAnimation != pair.Value)
                        pair.Key.Animation = pair.Value;

                    //Advance the object state to the new location and state.
                    if (advanceAnimations)
                    {
                        //The object is advanced by the script, so the normal advance 
                        //mechanism in DXObject, won't take care of advancing the object.
                        //Besides the object can't have own FollowGameSpeed value from here on and the 
                        //FollowGameSpeed must be considered to follow the game speed of our script.
                        pair.Value.FollowGameSpeed = false;
                        // FollowGameSpeed is turned off because the script has already scaled the
                        // advance. Leaving it on would apply the game speed twice.
                        pair.Value.Advance(pair.Key, pair.Key.State, advance);
                    }
                    else //The object is advanced automatically so the animation configured must follow the same rules.
                    {
                        // The object advances on its own, so its animation takes the script's
                        // game-speed setting instead.
                        pair.Value.FollowGameSpeed = this.FollowGameSpeed;
                    }

                }
            }

            #endregion

        }

        /// <summary>
        /// Advances the script with a custom interval of time. Overrides the system clock.
        /// </summary>
        /// <param name="advance">The time to advance, in milliseconds</param>
        public void Advance(double advance)
        {
            // With false, the objects advance their own animations and the script only tracks time
            // and state.
            Advance(advance, false);
        }

        /// <summary>
        /// Advances the script with a custom interval of time. Overrides the system clock.
        /// </summary>
        /// <param name="advance">The time to advance, in milliseconds</param>
        /// <param name="advanceAnimations">Indicates if we must advance the animation or the engine will do it.</param>
        public void Advance(double advance, bool advanceAnimations)
        {
            //Si el script no ha comenzado todavía, no hacemos nada.
            if (!_Started)
                return;

            //Si la ejecución está afectada por la velocidad del juego, la tenemos en cuenta y avanzamos 
            //en velocidad de juego.
            if (FollowGameSpeed && !DXGame.IsInDesigner)
                advance *= DXGame.Current.GameSpeed;

            //Aumentamos el tiempo preparado del script.
            _CurrentTime += advance;
 
            //Si el tiempo de retraso no se ha llegado todavía, no hacemos nada.
            if (_CurrentTime < _Delay)
                return;

            //Si está pausado, actualizamos los objetos estáticamente y no continuamos.
            if(_Paused)
            {
                // While paused, objects are still added and re-bound to the script's animations,
                // with a zero advance. Time still accumulates, so the delay keeps counting down.
                AddObjectsFromScript();
                AdvanceAnimations(0);
                return;
            }

            //Cuando el script haya comenzado a ejecutarse, reproducimos el sonido
            //si es que tiene sonido el script.
            if (_FirstAdvanceAfterDelay)
            {
                // A null sound clears any sound id left from a previous run.
                if (_Sound != null)
                    _IDSound = DXSoundSystem.PlaySound(_Sound, _SoundLoop, _SoundFadeTime);
                else
                    _IDSound = null;

                // Fires on every advance until _FirstAdvanceAfterDelay is cleared below. If the
                // script is already finished at this point, the sound and event repeat on each
                // later call.
                if (OnScriptStarted != null)
                    OnScriptStarted(this);

                //Indicate that OnScriptStarted has been called.
                _IsOnStartScriptInvoked = true;
            }

            // A script forced finished by MaxDuration stops being advanced, and its objects are
            // not added.
            if (this.Finished)
                return;


            // Objects are added only once, after the delay has elapsed.
            if (_FirstAdvanceAfterDelay)
            {
                AddObjectsFromScript();
                _FirstAdvanceAfterDelay = false;
            }


            // The whole advance is applied, not only the part past the delay. Example: Delay 100,
            // current time 90, advance 30 moves the animations by 30, not 20.
            AdvanceAnimations(advance, advanceAnimations);

            //If a camera object is specified to the script, then the scene camera will follow it 
            //while the script is being executed.
            //This mechanism allows many things, for example following a character around while it is attacking.
            if (this.CameraObject != null && this.CameraObject.Scene != null)
                this.CameraObject.Scene.CameraObject = this.CameraObject;

            //Si la animación principal del script ha finalizado, debemos de considerar los scripts hijos y el siguiente script.
            if (OwnAnimationsFinished)
            {
                #region Procesamos la animación principal y terminamos si ha finalizado.
                
                // Flag set before the removals and event so that a handler re-entering Advance
                // cannot fire it again.
                if (!_IsOnFinishedOwnAnimationInvoked)
                {
                    _IsOnFinishedOwnAnimationInvoked = true;

                    //Eliminamos los objetos que se han de eliminar cuando la animación del script termina.
                    foreach (DXObject o in ObjectsToRemoveWhenOwnAnimationFinish)
                        if (o.Scene != null)
                            o.Scene.RemoveObject(o);

                    // Cleared so that PerformFinalization does not remove these objects a second
                    // time.
                    ObjectsToRemoveWhenOwnAnimationFinish.Clear();

                    //Indicamos que la animación principal del script ha terminado.
                    if (OnOwnAnimationFinished != null)
                        OnOwnAnimationFinished(this);

                }
                #endregion

                #region Procesamos los scripts hijos hasta que todos hayan terminado.
                
                // Children start only after this script's own animation has finished, so their
                // delays count from that point.
                if (!AllChildrenFinished)
                {

                    // The same advance as this script is used. The child applies its own
                    // game-speed scaling, so FollowGameSpeed is copied before Start, which matters
                    // when StartingTime is set.
                    foreach (DXScript scr in _Children)
                    {
                        if (!scr.Started)
                        {
                            scr.FollowGameSpeed = FollowGameSpeed;
                            scr.Start();
                        }

                        // Children are not advanced until this script's own animations finish.
                        scr.Advance(advance, advanceAnimations);

                        //El script hijo ha terminado, ha llegado el momento de finalizarlo.
                        if (scr.Finished)
                            scr.PerformFinalization();

                    }

                }
                #endregion

                #region Procesamos el siguiente script

                //Cuando todos los scripts hijos han acabado, avanzamos con el script siguiente.
                if (AllChildrenFinished)
                {

                    //Finalizamos los hijos.
                    foreach (DXScript scr in _Children)
                        scr.PerformFinalization();

                    //Si hay siguiente script, lo avanzamos.
                    if (_NextScript != null)
                    {
                        // Here FollowGameSpeed is copied after Start. Any StartingTime jump has
                        // then already run, with game speed turned off regardless.
                        if (!_NextScript.Started)
                        {
                            _NextScript.Start();
                            _NextScript.FollowGameSpeed = FollowGameSpeed;
                        }

                        // The next script only runs once every waiting child has finished.
                        _NextScript.Advance(advance, advanceAnimations);

                        //Si ha finalizado, indicamos que el siguiente script ha acabado y por tanto indicamos
                        if (_NextScript.Finished)
                            _NextScript.PerformFinalization();
                    }

                }
                #endregion

            }


        }
        /// <summary>
        /// Deep copy of the subtree. The clone is detached, with no parent, and its children and
        /// next script are clones whose _Parent is null, not the clone. Animations are cloned, but
        /// the animated objects, event handlers, sound, ObjectsToAdd and the removal lists are
        /// shared with the original.
        /// </summary>
        public object Clone()
        {
            var clone = (DXScript)this.MemberwiseClone();

            // Cleared before rebuilding so that the memberwise copy never points at the original's
            // parent.
            clone._Parent = null;
            clone._NextScript = null;

            clone._Animations = new Dictionary<DXObject, DXAnimation>(_Animations.Count());
            clone._Children = new List<DXScript>();

            foreach (var o in _Animations)
                clone._Animations.Add(o.Key, (DXAnimation)o.Value.Clone());

            foreach (DXScript s in _Children)
                clone._Children.Add((DXScript)s.Clone());

            if (_NextScript != null)
                clone._NextScript = (DXScript)_NextScript.Clone();

            clone._Parent = null;
            
            return clone;

        }

        public override string ToString()
        {
            // TotalDuration walks the whole subtree on each call.
            return "DXSCRIPT - " + ID + " - " + TotalDuration + "ms";
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion

        #region Auxiliary functions

        /// <summary>
        /// Devuelve todos los scripts ascendientes de este.
        /// </summary>
        public IEnumerable<DXScript> AllAscendants
        {
            get
            {
                // Ordered nearest parent first, up to the root.
                if (_Parent == null)
                    return new List<DXScript>();
                else
                {
                    var list = _Parent.AllAscendants.ToList();
                    list.Insert(0, _Parent);
                    return list;
                }
            }
        }
        /// <summary>
        /// Devuelve todos los scripts debajo de este.
        /// </summary>
        public IEnumerable<DXScript> AllDescendants
        {
            get
            {
                // Breadth of one level first, then the recursion. Because the tree is acyclic,
                // this terminates.
                var list = this.Children.ToList();
                if (_NextScript != null)
                    list.Add(_NextScript);
                // ToList snapshots the direct list, so AddRange does not enumerate the collection
                // it is growing.
                list.AddRange(list.ToList().SelectMany(s => s.AllDescendants));
                return list;
            }
        }

        /// <summary>
        /// Obtiene todos los scripts siguientes enlazados a este a partir del siguiente.
        /// </summary>
        public IEnumerable<DXScript> AllNextScripts
        {
            get
            {
                // The chain of next scripts only, in order, excluding this script.
                List<DXScript> list = new List<DXScript>();
                if (_NextScript != null)
                    list.Add(_NextScript);
                list.AddRange(list.ToList().SelectMany(s => s.AllNextScripts));
                return list;
            }
        }

        /// <summary>
        /// Gets all scripts that are currently executing in the hierarchy below and its own animation has not finished (the value
        /// of the animation is still changing).
        /// </summary>
        public IEnumerable<DXScript> DescendantsInExecution
        {
            // Unlike IsExecuting, this ignores the children and next script and looks only at each
            // script's own animations.
            get
            {
                return AllDescendants.Where(s => s.Started && !s.OwnAnimationsFinished);
            }
        }

        /// <summary>
        /// Obtiene el último script siguiente de este. Es recursivo para ir al final de los scripts enlazados.
        /// </summary>
        public DXScript LastNextScript
        {
            // Null when there is no next script, not this script itself.
            get
            {
                if (NextScript == null)
                    return null;
                else
                {
                    var last = NextScript.LastNextScript;
                    return last != null ? last : NextScript;
                }
            }
        }
        /// <summary>
        /// Gets the to last executed script. This is the script last executed corresponding to the timming. For example if a teleport script has 
        /// been starting when its parent script moved the character, this teleport script is back, but it is
        /// the last executed one and therefore the one that would be affecting now the character appearance.
        /// </summary>
        public DXScript LastExecutedScript
        {
            // Null for a root script.
            get
            {
                // A script added as a child counts its parent as the last executed.
                if (this.Parent == null)
                    return null;

                //If it is a child of its parent, it returns the parent.
                if (_Parent.Children.Contains(this))
                    return _Parent;
                else
                {
                    //If this script parent has no children, it means this script a successor script of its parent.
                    //and therefore needs to return that parent.
                    if (_Parent.Children.Count() == 0)
                        return Parent;

                    //Find the children script that has been executed in latest time (maybe this one).
                    return _Parent.Children.Where(s => s.WaitUntilIsFinished).MaxBy(s => s.TotalDuration);
                }

            }
        }


        /// <summary>
        /// Gets all the scripts parents that have executed the last time. It is all scripts parents only filtering the 
        /// children that have been executed the latest way, so it is the last.
        /// </summary>
        public IEnumerable<DXScript> AllLastExecutedScripts
        {
            get
            {
                if (this.LastExecutedScript == null)
                    return new List<DXScript>();
                else
                {
                    var list = _Parent.AllLastExecutedScripts.ToList();
                    list.Insert(0, LastExecutedScript);
                    return list;
                }
            }
        }

        #endregion

        #region IDXPresentationStateGiver

        /// <summary>
        /// A factor above 1 shortens times. Example: factor 2 turns Delay 301 into ceil(150.5) =
        /// 151. A factor of 0 divides by zero.
        /// </summary>
        public void ChangeSpeed(float factor)
        {

            // A factor of 1 returns early, leaving everything unchanged.
            if (factor == 1)
                return;

            //Change current delay
            Delay = (int)Math.Ceiling(Delay / factor);

            foreach (var animationPair in Animations)
            {
                // The clone captures the animation before it changes speed.
                DXAnimation clone = (DXAnimation)animationPair.Value.Clone();
                int currentDuration = animationPair.Value.TotalDuration;

                // When rounding differs, the speed change is applied to the clone, not to the
                // animation stored in the dictionary.
                animationPair.Value.ChangeSpeed(factor);

                //Se ha detectado que redondea mal si ya has cambiado la velocidad moviendo o dando zoom
                //entonces realiza el ceil justo por debajo y necesita sumarle uno más por eso lo compruebo y necesito hacer el clon antes.
                if ((int)Math.Ceiling((Double)(currentDuration / factor)) != animationPair.Value.TotalDuration)
                    clone.ChangeSpeed(factor);
            }

            //Change script children
            foreach (DXScript child in Children)
                child.ChangeSpeed(factor);

            //Change next script
            if (_NextScript != null)
                _NextScript.ChangeSpeed(factor);

        }

        /// <summary>
        /// Makes the argument a sibling child of this script's parent, so it runs in parallel with
        /// this script. It fails for a root script.
        /// </summary>
        public void AddParallelScript(DXScript scrEvadeAttack)
        {
            if (_Parent == null)
                throw new Exception("You can't add a parallel script to a script that has not parent.");
            
            _Parent.AddChild(scrEvadeAttack);
        }

        /// <summary>
        /// Adds o under oParent when this script first runs, and removes it at the chosen end
        /// point. Adding the same o twice throws from the dictionary.
        /// </summary>
        public void AddObjectRemovable(DXObject o, DXObject oParent, bool whenOwnAnimationFinished)
        {
            _ObjectsToAdd.Add(o, oParent);

            if (whenOwnAnimationFinished)
                ObjectsToRemoveWhenOwnAnimationFinish.Add(o);
            else
                ObjectsToRemoveWhenFinish.Add(o);

        }

        /// <summary>
        /// Gates Finished, so a script cannot report finished before OnScriptStarted has fired.
        /// </summary>
        private bool _IsOnStartScriptInvoked;

        #endregion

    }
}
