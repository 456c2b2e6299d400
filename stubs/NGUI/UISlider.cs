// Stand-in for NGUI's UISlider: a progress bar that the user drags; its value and onChange are the bar's.
public partial class UISlider : UIProgressBar
{
}
