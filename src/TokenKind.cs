public enum TokenKind
{
    None,
    Optional,
    Repeated
}
