using System.Runtime.CompilerServices;

// The tests join the EEPROM program data to its native structure as ReadEeprom and WriteEeprom do.
[assembly: InternalsVisibleTo("Peldenor.Tests")]
