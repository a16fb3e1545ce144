namespace CyvaNex
{
    /// <summary>
    /// Interface used to manage systems.
    /// </summary>
    public interface IDXSystem
    {
        /// <summary>
        /// Method called when the system is removed.
        /// </summary>
        void System_OnDispose();

        /// <summary>
        /// Method called when the system is loaded.
        /// </summary>
        void System_OnLoad();

        /// <summary>
        /// Method called when a new frame is started.
        /// </summary>
        void System_OnStartUpdate();

        /// <summary>
        /// Method called when a frame has just been processed.
        /// </summary>
        void System_OnFinishUpdate();

        /// <summary>
        /// Method called before drawing components in game.
        /// </summary>
        void System_OnStartFrame();

        /// <summary>
        /// Method called when all components are drawed in game.
        /// </summary>
        void System_OnFinishFrame();

        /// <summary>
        /// Method called when last active camera has chanted.
        /// </summary>
        void System_OnSetCamera();

        /// <summary>
        /// Method called when world is created.
        /// </summary>
        void System_OnWorldCreated();

        /// <summary>
        /// Method called when world is added.
        /// </summary>
        void System_OnWorldAddedToScene();

        /// <summary>
        /// Method called when world is removed.
        /// </summary>
        void System_OnWorldRemovedFromScene();
    }
}
