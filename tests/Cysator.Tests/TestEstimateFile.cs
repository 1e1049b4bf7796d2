using System.Text;
using Cysator.Import.Cysator;

namespace Cysator.Tests;

/// <summary>A small but complete estimate file in the program's own text format and encoding.</summary>
internal static class TestEstimateFile
{
    public const string FirstPositionName = "Tynk cementowo-wapienny ścian";

    /// <summary>
    /// The trailing empty entry makes the file end with CRLF. Amounts use decimal commas and agree:
    /// 4*5 is 20, 20 at 25,00 is 500,00, two such positions total 1000,00.
    /// </summary>
    public static string Text => string.Join("\r\n",
        CysatorImportScaffold.ExpectedHeader,
        "wn=60\t10\t23",
        "[ELEMENT 1]",
        "id=1",
        "na=Roboty wykończeniowe",
        "wa=1000,00",
        "[POZYCJA]",
        "id=1",
        "na=" + FirstPositionName,
        "ob=20",
        "jm=m2",
        "cj=25,00",
        "pd=1\tKNR 2-02\t0803\t03",
        "wa=500,00",
        "[PRZEDMIAR]",
        "wo=4*5",
        "ww=20",
        "[RMS 1]",
        "nz=0,5",
        "[RMS 2]",
        "nz=12",
        "[POZYCJA]",
        "id=2",
        "na=Malowanie ścian farbą emulsyjną",
        "ob=20",
        "jm=m2",
        "cj=25,00",
        "[PRZEDMIAR]",
        "wo=20",
        "[RMS 1]",
        "nz=0,2",
        "[RMS ZEST 1]",
        "ty=R",
        "na=Robotnicy",
        "id=999",
        "jm=r-g",
        "ce=30,00",
        "[RMS ZEST 2]",
        "ty=M",
        "na=Zaprawa tynkarska",
        "id=1900",
        "jm=kg",
        "ce=1,50",
        "[NARZUTY 1]",
        "na=Koszty pośrednie\tKp",
        "wa=60",
        "nr=1",
        "ns=1",
        "[NARZUTY 2]",
        "na=Zysk\tZ",
        "wa=10",
        "nr=1",
        "ns=1",
        "op=1",
        "[NARZUTY 3]",
        "na=VAT\tV",
        "wa=23",
        "") ;

    /// <summary>
    /// Null encodes the default Text; other text builds a variant file.
    /// </summary>
    public static byte[] Bytes(string? text = null)
    {
        // GetEncoding cannot find windows-1250 until the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding("windows-1250").GetBytes(text ?? Text);
    }
}
