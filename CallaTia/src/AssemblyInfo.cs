using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Mandanten_Support")]
