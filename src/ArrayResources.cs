/// <summary>
/// Hidden numbers of the code. Their table is not part of this project, so every id gives 0.
/// </summary>
static class ArrayResources
{
    public static int GetInt32(int id) => 0;
}
