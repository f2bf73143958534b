// Stand-in for Lextm.SharpSnmpLib's ISnmpData: a value that can sit in a variable binding.
namespace Lextm.SharpSnmpLib;

public interface ISnmpData
{
    /// <summary>Writes the value as one BER element (tag, length, content).</summary>
    void AppendBytesTo(Stream stream);
}
