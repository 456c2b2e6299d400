// Stand-in for NGUI's UIWidgetContainer: the common base of NGUI's controls.
using UnityEngine;

public partial class UIWidgetContainer : MonoBehaviour
{
}
