/// <summary>
/// Plain class with one empty method; it holds no state and does nothing.
/// </summary>
public class SampleGlobalClass
{
    public void SampleMethod()
    {
    }
}
