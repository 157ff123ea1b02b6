public abstract class MarkupElement
{
}
