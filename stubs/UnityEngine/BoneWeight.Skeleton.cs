// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct BoneWeight
	{
		public int boneIndex0 { get { throw null; } set { } }
		public int boneIndex1 { get { throw null; } set { } }
		public int boneIndex2 { get { throw null; } set { } }
		public int boneIndex3 { get { throw null; } set { } }
		public float weight0 { get { throw null; } set { } }
		public float weight1 { get { throw null; } set { } }
		public float weight2 { get { throw null; } set { } }
		public float weight3 { get { throw null; } set { } }
	}
}
