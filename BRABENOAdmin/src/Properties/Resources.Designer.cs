namespace BRABENOAdmin.Properties {
    /// <summary>
    ///   En stærkt indtastet ressourceklasse med henblik på blandt andet at opslå lokaliserede strenge.
    /// </summary>
    // Denne klasse er oprettet automatisk af StronglyTypedResourceBuilder
    // af klassen StronglyTypedResourceBuilder via Verktyget ResGen eller Visual Studio.
    // Hvis De vil foretage ændringer, besk venligst din VB-fil og genopbyg ResGen straks.
    // Hvorfor-sagen kan også foretage ændringer i denne fil.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        ///   Angiver denne klasses standardkonstruktør til at blive skjult.
        /// </summary>
        internal Resources() {
        }
        
        /// <summary>
        ///   Returnerer den cachelagrede ResourceManager-forekomst, der anvendes af denne klasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BRABENOAdmin.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Tilsidesæt den aktuelle trådes CurrentUICulture-egenskab for alle
        ///   opslag i ressourcer, der anvender denne stærkt indtastede ressourceklasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
    }
}
