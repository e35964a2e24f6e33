/*
 * Gives static, strongly typed access to the string resources stored in this assembly under the
 * base name QuariTra.Properties.Resources. These resources hold the default XSL stylesheets that
 * the event log and the error log use to render HTML. The ResourceManager is built on first use,
 * and the Culture setting applies to every lookup.
 */
#pragma warning disable 1591

namespace QuariTra.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is created lazily on first read and cached in the static field, so
                // later lookups reuse the same instance.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("QuariTra.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        /// <summary>
        /// A null culture, which is the initial value, makes GetString fall back to the current UI
        /// culture.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        public static string XSLErrorLogFile {
            get {
                // Read by ToolErrorLog.makeHTML when logXSL is empty.
                return ResourceManager.GetString("XSLErrorLogFile", resourceCulture);
            }
        }
        public static string XSLLogFile {
            // Read by Events.makeHTML when logXSL is empty.
            get {
                return ResourceManager.GetString("XSLLogFile", resourceCulture);
            }
        }
    }
}
#pragma warning restore 1591
