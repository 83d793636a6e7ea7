using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;

namespace vList.Managers
{
    /// <summary>
    /// The view model of a 3D view: the effects manager and the camera that the view draws with,
    /// each announced when it is set.
    /// </summary>
    public abstract class BaseViewModel : ObservableObject
    {
        private DefaultEffectsManager effectsManager;
        private Camera camera;

        public DefaultEffectsManager EffectsManager { get => effectsManager; protected set => SetValue(ref effectsManager, value); }

        public Camera Camera { get => camera; protected set => SetValue(ref camera, value); }
    }
}
