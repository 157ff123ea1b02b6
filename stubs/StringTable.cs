// Stand-in for the program's hidden string table. The real strings are not part of this code:
// each lookup answers with a token made from the id alone.
public static class StringTable
{
    public static string Get(int id)
    {
        return "#" + id;
    }
}
