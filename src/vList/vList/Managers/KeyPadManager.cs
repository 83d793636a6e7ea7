/*
 * Routes a key name from an on-screen button or the keyboard to subscribers of two static events.
 * Escape, Delete and shift plus an arrow key are dispatched first. Number keys are then refused,
 * and the rest reach keyPressEvent either as function keys or as entries of the current
 * sub-category pad. Handlers report success through the ref keyHandled flag, which is what gets
 * returned, so with no subscriber every key reports false.
 */
using Autodesk.Revit.DB;
using System.Windows.Input;
namespace vList.Managers
{
    static class KeyPadManager
    {
        public delegate void functionKeyEventDelegate(string actionName, ref bool keyHandled);
        public static event functionKeyEventDelegate functionKeyEvent;
        public delegate void keyPressEventDelegate(string actionName, vListData.SubCategory.eSubCategoryType eType, vListData.ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "");
        public static event keyPressEventDelegate keyPressEvent;
        /// <summary>
        /// Looks the button up in dKeyPad to get its key name and tags it with source "M"; autoNext
        /// starts false and a handler may set it.
        /// </summary>
        internal static bool processButton(string key, out bool autoNext)
        {
            autoNext = false;
            return processKey(vListData.table.componentKeyPad.dKeyPad[key], "M", ref autoNext);
        }
        internal static void invokeKeyPressEvent(string actionName, vListData.SubCategory.eSubCategoryType eType, vListData.ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled)
        {
            if (keyPressEvent != null)
                keyPressEvent(actionName, eType, keyPad, ref autoNext, ref keyHandled);
        }

        /// <summary>
        /// Keyboard path: the key is tagged with source "K", and any autoNext a handler sets is
        /// discarded.
        /// </summary>
        internal static bool processKey(string key)
        {
            bool t = false;
            return processKey(key, "K", ref t);
        }

        internal static bool processKey(string key, string source, ref bool autoNext)
        {
           
            bool processed = false;

            // Underscores are removed before any comparison, so "_Escape" matches as "Escape".
            key = key.Replace("_", "");
            if (key == "Escape")
            {
                // Here the key name itself is passed as actionName with no pad entry, whereas
                // later dispatches pass source as actionName and the key as the last argument.
                if (keyPressEvent != null)
                    keyPressEvent(key, vListData.SubCategory.eSubCategoryType.FunctionKeys, null, ref autoNext, ref processed);

                return processed;
            }
            if (key == "Delete")
            {
                if (keyPressEvent != null)
                    keyPressEvent(key, vListData.SubCategory.eSubCategoryType.FunctionKeys, null, ref autoNext, ref processed);

                return processed;
            }


            // An arrow counts only while a Shift key is held at this moment; a plain arrow falls
            // through to the lookups below.
            if ((key == "Up") && (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {

                if (functionKeyEvent != null)
                    functionKeyEvent("shift+up", ref processed);
                return processed;
            }

            if ((key == "Down") && (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (functionKeyEvent != null)
                    functionKeyEvent("shift+down", ref processed);
                return processed;
            }

            if ((key == "Left") && (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (functionKeyEvent != null)
                    functionKeyEvent("shift+left", ref processed);
                return processed;
            }

            if ((key == "Right") && (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
            {
                if (functionKeyEvent != null)
                    functionKeyEvent("shift+right", ref processed);
                return processed;
            }
            // Number keys are left unhandled here and report false.
            if (vListData.table.componentKeyPad.dNumKey.ContainsKey(key))
                return false;

            // Function keys are checked in a static table and take precedence over a same-named
            // entry in the current pad.
            var act = vListData.ComponentKeyPad.dFunctionKeys_.ContainsKey(key);
            if (!vListData.table.componentKeyPad.dPad.ContainsKey(key) && !act)
                return false;

            

            if(act)
            {
                var a = vListData.ComponentKeyPad.dFunctionKeys_[key];
                if (keyPressEvent != null)
                    keyPressEvent(source, vListData.SubCategory.eSubCategoryType.FunctionKeys, a, ref autoNext, ref processed, key);
            }
            else if ( vListData.table.componentKeyPad.CurrentType != vListData.SubCategory.eSubCategoryType.UnKnown)
            {
                
                // Pad keys are dispatched only while a sub-category type is current; otherwise
                // processed stays false.
                var kp = vListData.table.componentKeyPad.dPad[key];
               
                if (keyPressEvent != null)
                    keyPressEvent(source,  vListData.table.componentKeyPad.CurrentType, kp, ref autoNext, ref processed  , key);
            }
            return processed;

        }
    }
}
