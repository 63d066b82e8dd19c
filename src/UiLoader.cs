using System;

namespace UnityAC
{
    // Builds the Unity window when VirindiViewService is installed, and
    // reports why not when it isn't.
    internal static class UiLoader
    {
        public static IUnityUi TryCreate(SocialModel model, IUnityActions actions, out string problem)
        {
            problem = null;
            // Only assemblies already loaded count; one not yet loaded at this point is reported
            // as missing.
            if (!IsVirindiViewServiceLoaded())
            {
                problem = "Virindi View Service isn't installed, so the Unity window is unavailable. Chat and /unity commands still work.";
                return null;
            }
            try
            {
                // Also catches failures thrown while UnityWindow builds its controls, not just a
                // missing assembly.
                return Create(model, actions);
            }
            catch (Exception ex)
            {
                problem = "The Unity window couldn't be created: " + ex.Message;
                return null;
            }
        }

        // Kept out of line so a missing VirindiViewService assembly only
        // surfaces here, where it can be caught, never as a load-time error.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IUnityUi Create(SocialModel model, IUnityActions actions)
        {
            return new UnityWindow(model, actions);
        }

        // True when an assembly named VirindiViewService is already loaded.
        private static bool IsVirindiViewServiceLoaded()
        {
            System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (System.Reflection.Assembly a in assemblies)
                if (a.GetName().Name == "VirindiViewService")
                    return true;
            return false;
        }
    }
}
