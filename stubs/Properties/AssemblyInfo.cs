// The tests read the stand-ins' internal state (decoded samples, mesh parts).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
