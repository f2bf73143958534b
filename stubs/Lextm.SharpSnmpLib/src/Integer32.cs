// Stand-in for Lextm.SharpSnmpLib's Integer32 (BER INTEGER).
namespace Lextm.SharpSnmpLib;

public sealed class Integer32(int value) : ISnmpData
{
    public int ToInt32() => value;

    public void AppendBytesTo(Stream stream) => Ber.Write(stream, Ber.Integer, Ber.IntegerContent(value));

    public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
