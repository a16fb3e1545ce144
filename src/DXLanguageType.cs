/*
 * Language codes, numbered from EN = 0 in declaration order.
 */
namespace CyvaNex
{
    public enum DXLanguageType
    {
        EN=0,
        ES,
        DE,
        FR,
        IT,
        PL,
        RU,
        HU,
        PT,
        CN,
        KO,
        JA,
    }
}
