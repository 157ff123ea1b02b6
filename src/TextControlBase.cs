using System.Windows.Forms;

public class TextControlBase : TextBox
{
}
