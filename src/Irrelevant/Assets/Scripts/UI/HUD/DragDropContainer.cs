namespace Irrelevant.Assets.Scripts.UI.HUD
{
	using UnityEngine;

	/// <summary>
	/// An area of the UI that dragged items are dropped into. Its collider catches the drop, and
	/// its Adaptor decides what it accepts and what a drop does.
	/// </summary>
	internal class DragDropContainer : MonoBehaviour
	{
		public IDragDropAdaptor Adaptor;

		/// <summary>
		/// Of the active containers whose enabled collider is under the screen position, the one
		/// whose widget is drawn on top (a container without a widget counts as depth 0); null when
		/// there is none.
		/// </summary>
		public static DragDropContainer GetTopmostContainer(Vector2 screenPos)
		{
			DragDropContainer topmost = null;
			int topDepth = int.MinValue;
			foreach (DragDropContainer container in FindObjectsOfType(typeof(DragDropContainer)))
			{
				Collider col = container.collider;
				if (col == null || !col.enabled)
				{
					continue;
				}
				RaycastHit hit;
				Ray ray = NGUITools.FindCameraForLayer(container.gameObject.layer).ScreenPointToRay(screenPos);
				if (!col.Raycast(ray, out hit, float.MaxValue))
				{
					continue;
				}
				UIWidget widget = container.GetComponent<UIWidget>();
				int depth = widget != null ? widget.depth : 0;
				if (depth > topDepth)
				{
					topmost = container;
					topDepth = depth;
				}
			}
			return topmost;
		}

		public bool CanAccept(Component item)
		{
			return Adaptor.CanAccept(item);
		}

		public void Drop(Component item)
		{
			Adaptor.Drop(item);
		}
	}
}
