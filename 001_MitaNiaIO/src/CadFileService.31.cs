namespace MitaNia.IO;

public static partial class CadFileService
{
}
