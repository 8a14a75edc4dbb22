using System.Globalization;

namespace SCTCommon;

/// <summary>Texte bilingue : ToString donne la langue du joueur.</summary>
public sealed record Text(string Fr, string En)
{
    public static Text Of(string fr, string en) => new(fr, en);

    /// <summary>Le francais si la culture d'interface est francaise, sinon l'anglais.</summary>
    public static string Pick(string fr, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? fr : en;

    public override string ToString() => Pick(Fr, En);
}
