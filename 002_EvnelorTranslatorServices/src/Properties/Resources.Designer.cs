namespace Evnelor.Translator.Services.Properties {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Evnelor.Translator.Services.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static byte[] garredex {
            get {
                object obj = ResourceManager.GetObject("garredex", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] da_pos_maxent {
            get {
                object obj = ResourceManager.GetObject("da_pos_maxent", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] de_pos_maxent {
            get {
                object obj = ResourceManager.GetObject("de_pos_maxent", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] en_pos_maxent {
            get {
                object obj = ResourceManager.GetObject("en_pos_maxent", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] lang_full_list {
            get {
                object obj = ResourceManager.GetObject("lang_full_list", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] lang_list {
            get {
                object obj = ResourceManager.GetObject("lang_list", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] models_full_list {
            get {
                object obj = ResourceManager.GetObject("models_full_list", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] nl_pos_maxent {
            get {
                object obj = ResourceManager.GetObject("nl_pos_maxent", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] pt_pos_maxent {
            get {
                object obj = ResourceManager.GetObject("pt_pos_maxent", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] pw {
            get {
                object obj = ResourceManager.GetObject("pw", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static byte[] se_pos_maxent {
            get {
                object obj = ResourceManager.GetObject("se_pos_maxent", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static string svgTemplate {
            get {
                return ResourceManager.GetString("svgTemplate", resourceCulture);
            }
        }
        internal static byte[] translator {
            get {
                object obj = ResourceManager.GetObject("translator", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
