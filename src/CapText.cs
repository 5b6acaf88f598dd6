/// <summary>
/// Text string with x, y and y2 positions, linked to the node given at construction.
/// </summary>
class CapText {
    public string text;  
    public int x;
    public int y;
    public int y2;
    public CapText next;
    public CapText(CapText now)
    {
	next = now;
	text = "";
	y2 = y = x = 0;
    }
}
