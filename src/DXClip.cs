using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
    /// <summary>
    /// DXClip
    ///
    /// Es la secuencia de transiciones que sigue un objeto para realizar una animación.
    ///
    /// </summary>
    public sealed class DXClip : ICloneable, IDXPoolable
    {
        private TFlags _Flags;
        private string _ID;
        private double _CurrentTime;
        private double _CurrentTransitionsTime;
        private TypeOfTrayectory _Trajectory;
        private float _InitialAngleOrientation;
        private int _Delay;

        private List<PointF> _TrayectoryPoints;
        private int _TrayectoryTime;

        private List<DXTransition> _Transitions = new List<DXTransition>();

        /// <summary>
        /// Evento ejecutado cuando el clip termina la animación.
        /// </summary>
        public event Delegate_OnClipFinished OnFinished;

        /// <summary>
        /// Evento ejecutado cuando el clip comienza la animación.
        /// </summary>
        public event Action<DXClip> OnStarted;

        /// <summary>
        /// Evento ejecutado cada vez que el tiempo del clip es modificado. Es aquí donde se actualiza el objeto base.
        /// </summary>
        public event Action<DXClip, DXObjectState, double> OnAdvance;

        /// <summary>
        /// Delegado del evento clip terminado
        /// </summary>
        /// <param name="clip"></param>
        public delegate void Delegate_OnClipFinished(DXClip clip);

        /// <summary>
        /// Permite definir un índice ya creado, en este clip, para en el futuro poder modificar dicho
        /// punto en el timeline del clip.
        /// </summary>
        /// <param name="nTranstion"></param>
        /// <returns></returns>
        public DXTransition this[int nTranstion]
        {
            get { return this.Transitions[nTranstion]; }
            set { this.Transitions[nTranstion] = value; }
        }

        /// <summary>
        /// Indica si el video se debe repetir al finalizar o no.
        /// </summary>
        public bool Loop
        {
            get { return (this._Flags & TFlags.Loop) == TFlags.Loop; }
            set
            {
                if (value) this._Flags |= TFlags.Loop;
                else this._Flags &= ~TFlags.Loop;
            }
        }

        /// <summary>
        /// Indica cuando se debe rotar el objeto en caso de tener una trayectoria. El origen del objeto debe estar por encima del objeto.
        /// </summary>
        public bool AutoRotateWithTrayectory
        {
            get { return (this._Flags & TFlags.AutoRotateWithTrayectory) == TFlags.AutoRotateWithTrayectory; }
            set
            {
                if (value) this._Flags |= TFlags.AutoRotateWithTrayectory;
                else this._Flags &= ~TFlags.AutoRotateWithTrayectory;
            }
        }

        /// <summary>
        /// Indica cuando se notifica al DXPlayer que el clip ha finalizado para que este quite el objeto de la cola de renderización.
        /// </summary>
        public bool RemoveObjectWhenFinished
        {
            get { return (this._Flags & TFlags.RemoveObjectWhenFinished) == TFlags.RemoveObjectWhenFinished; }
            set
            {
                if (value) this._Flags |= TFlags.RemoveObjectWhenFinished;
                else this._Flags &= ~TFlags.RemoveObjectWhenFinished;
            }
        }

        /// <summary>
        /// Indica si la trayectoria es cerrada, o sea, que el punto inicial coincide con el punto final.
        /// </summary>
        public bool TrayectoryClosed
        {
            get { return (this._Flags & TFlags.TrayectoryClosed) == TFlags.TrayectoryClosed; }
            set
            {
                if (value) this._Flags |= TFlags.TrayectoryClosed;
                else this._Flags &= ~TFlags.TrayectoryClosed;
            }
        }

        /// <summary>
        /// Indica si el clip (y todas sus transiciones) ya se han iniciado. Se debe poner a Falso siempre que se comience un clip.
        /// </summary>
        public bool Started
        {
            get { return (this._Flags & TFlags.Started) == TFlags.Started; }
            set
            {
                if (value) this._Flags |= TFlags.Started;
                else this._Flags &= ~TFlags.Started;
            }
        }

        /// <summary>
        /// Detiene momentaneamente la acción de avanzar del clip.
        /// </summary>
        public bool Paused
        {
            get { return (this._Flags & TFlags.Paused) == TFlags.Paused; }
            set
            {
                if (value) this._Flags |= TFlags.Paused;
                else this._Flags &= ~TFlags.Paused;
            }
        }

        /// <summary>
        /// Timeline local sobre las transiciones.
        /// </summary>
        public double CurrentTransitionsTime
        {
            get { return _CurrentTransitionsTime; }
            set { _CurrentTransitionsTime = value; }
        }

        /// <summary>
        /// Tiempo en milisegundos que debera durar la trayectoria.
        /// </summary>
        public int TrayectoryTime
        {
            get { return _TrayectoryTime; }
            set { _TrayectoryTime = value; }
        }

        /// <summary>
        /// Tiempo de retraso en empezar a avanzar sobre el clip, dado en milisegundos.
        /// </summary>
        public int Delay
        {
            get { return _Delay; }
            set { _Delay = value; }
        }

        /// <summary>
        /// Indica el comportamiento de las transiciones si tienen una trayectoria relativa a otra.
        /// </summary>
        public TypeOfTrayectory Trajectory
        {
            get { return _Trajectory; }
            set { _Trajectory = value; }
        }

        /// <summary>
        /// Indica la orientación inicial del objeto. Cuando se desea que rote el sprite en una trayectoria
        /// esto indica el cero absoluto del cual partir.
        /// </summary>
        public float InitialAngleOrientation
        {
            get { return _InitialAngleOrientation; }
            set { _InitialAngleOrientation = value; }
        }

        /// <summary>
        /// ID o nombre del clip.
        /// </summary>
        public string ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        /// <summary>
        /// Lista de transiciones.
        /// </summary>
        public List<DXTransition> Transitions
        {
            get { return this._Transitions; }
            set { _Transitions = value; }
        }

        /// <summary>
        /// Tiempo global del clip.
        /// </summary>
        public double CurrentTime
        {
            get { return _CurrentTime; }
            set { _CurrentTime = value; }
        }

        /// <summary>
        /// Calcula el tiempo transcurrido desde la lectura de todas las transiciones.
        /// </summary>
        private double TransitionsTime
        {
            get
            {
                // Sum of each transition's own elapsed time, without the delay.
                var accum = 0d;
                for (int i = 0, n = _Transitions.Count; i < n; i++)
                    accum += _Transitions[i].CurrentTime;
                return accum;
            }
        }

        /// <summary>
        /// Duración total del clip, en milisegundos.
        /// </summary>
        public int TotalDuration
        {
            get
            {
                // Includes the delay as well as every transition's duration.
                int accum = _Delay;
                for (int i = 0; i < _Transitions.Count; i++)
                    accum += _Transitions[i]._Duration;

                return accum;
            }
        }

        /// <summary>
        /// Indica si el clip ha finalizado o no.
        /// </summary>
        public bool Finished
        {
            get
            {
                if (_Transitions.Count == 0)
                    return true;
                if (Loop)
                    return false;

                // Both conditions are needed: every transition done and the global clock, delay
                // included, at or past the total.
                return (FirstTransitionNotFinished < 0) && (_CurrentTime >= TotalDuration);
            }
        }

        /// <summary>
        /// Constructor básico del clip. ID vacio.
        /// </summary>
        public DXClip()
        {
        }

        /// <summary>
        /// Constructor del clip con ID.
        /// </summary>
        public DXClip(string id) : this(id, false)
        {
        }

        /// <summary>
        /// Constructor con ID y flag para eliminar el objeto de la lista de ejecución.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="removeObjectWhenFinished"></param>
        public DXClip(string id, bool removeObjectWhenFinished)
        {
            _ID = id;
            RemoveObjectWhenFinished = removeObjectWhenFinished;
        }

        /// <summary>
        /// Crear una nueva transición sobre el clip.
        /// </summary>
        /// <param name="duration"></param>
        /// <param name="aceleration"></param>
        /// <returns></returns>
        public DXTransition NewTransition(int duration, float aceleration)
        {
            // Transitions come from the pool and belong to the clip: Clear returns each of them to
            // the pool.
            var t = DXPool.New<DXTransition>();
            t.Duration = duration;
            t.Aceleration = aceleration;
            _Transitions.Add(t);
            return t;
        }

        /// <summary>
        /// Crear una nueva transición sobre el clip.
        /// </summary>
        /// <param name="duration"></param>
        /// <returns></returns>
        public DXTransition NewTransition(int duration)
        {
            return NewTransition(duration, 0);
        }

        /// <summary>
        /// Indica el índice de la primera transición que todavia no ha finalizado.
        /// </summary>
        private int FirstTransitionNotFinished
        {
            get
            {
                for (int i = 0; i < _Transitions.Count; i++)
                {
                    var t = _Transitions[i];
                    //Nota: es posible que a causa de borrar todas las transiciones durante la actualización el objeto sea nulo.
                    if (!(t?.Finished ?? true))
                        return i;
                }
                return -1;
            }
        }

        /// <summary>
        /// Calcula el tiempo en milisegundos en el cual empieza la transición especificada.
        /// </summary>
        /// <param name="nTranstion"></param>
        /// <returns></returns>
        private int TimeTransitionBegining(int nTranstion)
        {
            var t = 0;
            // Example: durations 100, 200, 50; transition 2 begins at 300 and transition 0 at 0.
            for (int i = 0; i < nTranstion; i++)
                t += _Transitions[i].Duration;
            return t;
        }

        private void ResetTiming()
        {
        }

        /// <summary>
        /// Reinicia la temporización de todas las transiciones. Evita el uso de un valor de
        /// avance negativo en el método Avanzar.
        /// </summary>
        public void ResetTransitionsTiming()
        {
            // Resets both clocks but not Started. CurrentTime 0 means any delay has to pass again.
            _CurrentTime = 0;
            _CurrentTransitionsTime = 0;
            foreach (var t in _Transitions)
                t.ResetTiming();
        }

        /// <summary>
        /// Cuando la trayectoria es de tipo Curva este método es usado
        /// para calcular los puntos de control de la misma.
        /// </summary>
        /// <returns></returns>
        private List<PointF> ComputeTrayectoryPoints()
        {
            List<PointF> result = null;

            //Calcular los puntos de control de la trayectoria
            try
            {
                // Reset first so that an early return or a swallowed exception leaves no stale
                // duration.
                _TrayectoryTime = 0;

                if (_Transitions == null || _Transitions.Count == 0)
                    return null;

                #region Calculo del Area

                // The first transition decides which kind of range (area, center or location)
                // gives the control points. Later transitions lacking that range inherit the
                // previous one's, so each transition yields its end point. ToList copies only the
                // list, so these assignments change the clip's own transitions.
                if (_Transitions[0].RangeArea != null)
                {
                    List<DXTransition> l = _Transitions.ToList();

                    for (int i = 1; i < l.Count; i++)
                    {
                        if (l[i].RangeArea == null)
                            l[i].RangeArea = l[i - 1].RangeArea;
                    }

                    result = l.Select(p => DXHelper_Rectangle.GetCenter(p.RangeArea.Last.Value)).ToList();
                    _TrayectoryTime = l.SumFast((t) => t.Duration);
                }

                #endregion Calculo del Area

                #region Calculo del Centro

                else if (_Transitions[0].RangeCenter != null)
                {
                    List<DXTransition> l = _Transitions.ToList();

                    for (int i = 1; i < l.Count; i++)
                    {
                        if (l[i].RangeCenter == null)
                            l[i].RangeCenter = l[i - 1].RangeCenter;
                    }

                    result = l.Select(p => p.RangeCenter.Last.Value).ToList();
                    _TrayectoryTime = l.SumFast((t) => t.Duration);
                }

                #endregion Calculo del Centro

                #region Calculo de la Posición

                else if (_Transitions[0].RangeLocation != null)
                {
                    List<DXTransition> l = _Transitions.ToList();

                    for (int i = 1; i < l.Count; i++)
                    {
                        if (l[i].RangeLocation == null)
                            l[i].RangeLocation = l[i - 1].RangeLocation;
                    }

                    result = l.Select(p => p.RangeLocation.Last.Value).ToList();
                    _TrayectoryTime = l.SumFast((t) => t.Duration);
                }

                #endregion Calculo de la Posición

                if (result == null || result.Count == 0)
                    return null;

                if (result != null)
                {
                    // Exact PointF equality. A closed path drops its repeated end point and marks
                    // the trajectory closed; this method never clears that flag.
                    if (result.First() == result.Last())
                    {
                        result.RemoveAt(result.Count - 1);
                        TrayectoryClosed = true;
                    }

                    // Fewer than three control points give no curve: the null result and zero time
                    // leave the straight positions in place. Example: end points B, C, B become B,
                    // C after the closing point is removed.
                    if (result.Count < 3)
                    {
                        _TrayectoryTime = 0;
                        return null;
                    }
                }
            }
            catch (Exception) when (!DXGame.IsDebuggerAttached)
            {
                //Imposible calcular el trayecto de forma adecuada, dejelo sin él.
            }

            return result;
        }

        /// <summary>
        /// Mueve el clip un determinado tiempo. Como resultado de este método se debe obtener el estado del objeto sobre el actua,
        /// como resultado final, si el clip ya ha acabado o no.
        /// Avanza en orden todas las transiciones añadidas sobre el clip.
        /// </summary>
        public DXObjectState Advance(DXObjectState eOriginal, double advance)
        {
            //Evitar un bucle infinito.
            if (Finished)
                return eOriginal;

            // A paused clip still runs with zero advance, so the state is rebuilt and OnAdvance is
            // still raised.
            if (Paused)
                advance = 0;

            //Tramitar el tiempo de Delay del clip.
            if (_Delay > 0 && _CurrentTime < _Delay)
            {
                var timeBeyond = _CurrentTime + advance - _Delay;
                if (timeBeyond < 0)
                {
                    _CurrentTime += advance;
                    return eOriginal;
                }

                _CurrentTime = _Delay;
                advance = timeBeyond;
            }

            if (!Started)
            {
                // Set only once the delay has passed. Clear resets it along with the other flags.
                Started = true;

                //Evento de inicio del clip.
                if (OnStarted != null)
                    OnStarted(this);
            }

            //Si es el inicio del clip Calcular los puntos de control de la trayectoria
            if (_CurrentTransitionsTime == 0 && _Trajectory == TypeOfTrayectory.Curve)
                _TrayectoryPoints = ComputeTrayectoryPoints();

            var res = eOriginal;
            var currentTime = _CurrentTransitionsTime;
            var advanceRestante = advance;

            var i = FirstTransitionNotFinished;
            // Every transition is finished but the clip is not, as when looping. Transitions
            // restart from zero; outside a debugger a non-looping clip is also restarted.
            if (i < 0)
            {
                //Posible error con el tiempo: reiniciarlo.
                if (!Loop && DXGame.IsDebuggerAttached)
                    throw new Exception("INCOHERENCIA! Clip no finalizado con todas las transiciones finalizadas y no en bucle.");
                i = 0;
                ResetTransitionsTiming();
                currentTime = 0;
            }

            var t = TimeTransitionBegining(i);
            int n;
            // Walks the transitions from the first unfinished one, finishing each whose end falls
            // inside the advance and carrying the leftover into the next. It stops at the first
            // one that is only partly advanced. Example: durations 100 and 200, currentTime 50,
            // advance 120: the first is finished (50+120 ≥ 100), leftover 70, and the second
            // advances by 70.
            for (; ; )
            {
                // With Loop, running past the last transition wraps to the start, resetting both
                // clocks, so the leftover advance continues into the next cycle within the same
                // call.
                if (i >= _Transitions.Count)
                {
                    //Si ya han finalizado todas las transiciones y se debe hacer un loop, reiniciarlas.
                    if (Loop)
                    {
                        i = 0;
                        t = 0;
                        currentTime = 0;
                        _CurrentTransitionsTime = 0;
                        _CurrentTime = 0;
                        ResetTransitionsTiming();
                    }
                    else
                    {
                        break;
                    }
                }

                var trans = _Transitions[i];
                n = trans.Duration;

                //Si el tiempo actual del clip todavía no pertenece a esta transición salir.
                if (t > currentTime)
                    break;

                //Si el tiempo que le falta para acabar la transición es menor que lo que se desea avanzar terminarla
                //Advertencia: Transiciones de duración 0 finalizar sin más.
                if ((currentTime + advanceRestante - t >= n) || (n == 0))
                {
                    res = trans.Finish(res);

                    //Restarle al avance actual los milisegundos de la transición actual que todavía no se ha avanzado.
                    advanceRestante -= ((t + n) - currentTime);

                    // Snap to the exact end so the next transition begins from its own start, not
                    // from where the advance would have landed.
                    currentTime = (t + n);
                    t += n;
                    i++;

                    //Si la última transición tiene 0 de duración no seguir avanzando.
                    if ((n == 0) && _Transitions.Count == i)
                        break;
                }
                else
                {
                    //En caso contrario avanzar la cantidad de tiempo que resta y salir ya que no será necesario avanzar más como máximo
                    //lo harás hasta el final de la transición actual.
                    res = trans.Advance(res, advanceRestante);
                    break;
                }
            }

            //Actualizar los tiempos de las transiciones. (En los puntos del clip que se interpola es posible que el tiempo de las transiciones difieran
            //con el global del clip).
            _CurrentTransitionsTime = TransitionsTime;
            // Global time is rebuilt from the transitions' own times plus the delay. TotalDuration
            // also includes the delay, so Finished compares like with like.
            _CurrentTime = _CurrentTransitionsTime + _Delay;

            //Actualizar la posición final del objeto según la trayectoria si es que la hay.
            if (_Trajectory == TypeOfTrayectory.Curve && _TrayectoryPoints != null)
            {
                if (_CurrentTransitionsTime <= _TrayectoryTime)
                {
                    // Fraction of the trajectory covered. Example: TrayectoryTime 1000 and
                    // transitions time 250 give f = 0.25.
                    float f = (float)(_CurrentTransitionsTime / _TrayectoryTime);
                    res.Center = DXHelper_Curve.GetPoint(_TrayectoryPoints, f, TrayectoryClosed, 0.5f);

                    //Calcular la rotación del Sprite siguiendo la trayectoria
                    if (AutoRotateWithTrayectory)
                    {
                        // The heading comes from the current point toward a point 0.02 further
                        // along the curve.
                        PointF p2 = DXHelper_Curve.GetPoint(_TrayectoryPoints, f + 0.02f, TrayectoryClosed, 0.5f);
                        res.Angle = DXHelper_Point.AngleToLookAt(res.Center, p2, _InitialAngleOrientation);
                    }
                }
            }

            //Evento de actualización del objeto.
            if (OnAdvance != null)
                OnAdvance(this, res, advance);

            //Si el clip ha finalizado notificar su evento.
            if (Finished && OnFinished != null)
                OnFinished(this);

            return res;
        }

        /// <summary>
        /// Flags privados de la clase.
        /// </summary>
        [Flags]
        private enum TFlags : byte
        {
            None = 0,
            Loop = 1,

            AutoRotateWithTrayectory = 4,
            RemoveObjectWhenFinished = 8,
            TrayectoryClosed = 16,
            Started = 32,
            Paused = 64,
            Flag7 = 128
        }

        /// <summary>
        /// Tipos de trayectorias.
        /// </summary>
        public enum TypeOfTrayectory : byte
        {
            Straight,
            Curve,
        }

        /// <summary>
        /// Limpiar el clip dejandolo como recién creado.
        /// </summary>
        public void Clear()
        {
            this._Flags = DXClip.TFlags.None;
            _CurrentTime = 0;
            _CurrentTransitionsTime = 0;
            _ID = null;
            _Trajectory = TypeOfTrayectory.Straight;
            _InitialAngleOrientation = 0;
            _Delay = 0;
            _TrayectoryPoints = null;
            _TrayectoryTime = 0;
            // Transitions go back to the pool before the list is emptied. Events are dropped so a
            // reused clip never calls old handlers.
            for (int i = 0; i < _Transitions.Count; i++)
            {
                DXPool.Free(_Transitions[i]);
            }

            _Transitions.Clear();

            OnFinished = null;
            OnStarted = null;
            OnAdvance = null;
        }

        public void OnPoolFree()
        {
            Clear();
        }

        public void OnPoolNew()
        {
        }

        /// <summary>
        /// Devuelve un clip resultado de invertir las transiciones del actual.
        /// </summary>
        /// <returns></returns>
        public DXClip Inverse()
        {
            var cp = (DXClip)Clone();
            // Clone copies the transitions deeply; each copy is then inverted and the order
            // reversed.
            cp.Transitions = cp.Transitions.Select(t => t.GetInverse()).Reverse().ToList();
            return cp;
        }

        /// <summary>
        /// Retornar una copía exacta de este clip. En caso de pooling realizar una copia desde el pool.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone keeps flags and clocks, so the copy resumes at the same point. Event
            // handlers and the trajectory point list are shared with the original.
            var newClip = (DXClip)MemberwiseClone();

            //Copiar en profundidad todas las transiciones.
            newClip._Transitions = new List<DXTransition>(_Transitions.Count);
            for (int i = 0; i < _Transitions.Count; i++)
                newClip._Transitions.Add((DXTransition)_Transitions[i].Clone());

            return newClip;
        }

        /// <summary>
        /// Calculo Tiempo restante de la duración del clip.
        /// </summary>
        public int RemainingTime
        {
            get
            {
                if (Loop)
                    return int.MaxValue;

                // Example: TotalDuration 1500 and CurrentTime 1200.5 give 299, truncated and never
                // below zero. A looping clip reports int.MaxValue.
                return (int)Math.Max(0, this.TotalDuration - CurrentTime);
            }
        }

        /// <summary>
        /// Multiplica por un factor la duración total del clip, sin cambiar los demás parámetros.
        /// Factor 2 multiplica la velocidad del clip por 2 y por lo tanto divide la duración total por 2.
        /// </summary>
        /// <param name="factor"></param>
        public void ChangeSpeed(float factor)
        {
            // A zero or negative factor is ignored and leaves the clip unchanged.
            if (factor <= 0)
                return;

            this._Delay = (int)Math.Round(this._Delay / factor);
            foreach (var t in _Transitions)
            {
                // Ceiling keeps every positive duration at 1 ms or more. Example: 100 / 3 gives
                // 34, while a delay of 100 / 3 rounds to 33.
                t.Duration = (int)Math.Ceiling(t.Duration / factor);
            }
        }
    }
}
