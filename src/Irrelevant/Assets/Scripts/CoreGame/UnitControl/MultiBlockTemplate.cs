/*
 * Reads a multi-block formation template from an XML node. Each Block child becomes a Block with
 * its spacing, row width, anchor and accepted element types with weights. Each Crew child becomes
 * a CrewPosition added to the block whose Name matches its AttachTo. Crew positions get their
 * offset and facing only later, when SetCrewPositions reads bones from the unit type's skeleton,
 * and HasCrewPositions is set once, right after parsing.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    public class MultiBlockTemplate
    {
        /// <summary>
        /// Blocks in document order; AnchorBlock values and the formation's block order both refer
        /// to this order.
        /// </summary>
        public List<Block> Blocks = new List<Block>();
        /// <summary>
        /// True when any block has at least one crew position; it is computed only in the
        /// constructor.
        /// </summary>
        public bool HasCrewPositions;

        public MultiBlockTemplate(IXMLNode xr)
        {
            ReadFromXml(xr);
            HasCrewPositions = Blocks.Exists((Block x) => { return x.CrewPositions.Count != 0; }); 
        }

        /// <summary>
        /// Needs the unit type's elements and models to exist already, since each crew position
        /// reads a bone from the first element's skeleton.
        /// </summary>
        public void SetCrewPositions(UnitType ut)
        {
            foreach (var block in Blocks)
            {
                foreach (var crewPos in block.CrewPositions)
                    crewPos.SetOffsetAndRotation(ut);
            }
        }

        void ReadFromXml(IXMLNode xr)
        {
            foreach (var attribute in xr.Attributes)
            {
                switch (attribute.name)
                {
                    // PaddingSide and PaddingRear are accepted but not stored; any other attribute
                    // is reported.
                    case "PaddingSide":
                        break;
                    case "PaddingRear":
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(attribute, "MulitBlockFormation ");
                        break;
                }
            }

            foreach (var node in xr.Children)
            {
                if (node.type != XMLNodeType.Element)
                    continue;

                switch (node.value)
                {
                    case "Block":
                        Block block = new Block(node);
                        Blocks.Add(block);
                        break;
                    case "Crew":
                        CrewPosition cp = new CrewPosition(node);
                        // Find searches only the blocks read so far, so a Crew node must come
                        // after the Block it attaches to; otherwise it is reported as an unknown
                        // reference and dropped.
                        Block blockCrew = Blocks.Find((Block x) => { return x.ID == cp.AttachTo; });
                        if (blockCrew == null)
                            XmlErrorHelper.UnknownReference(cp.AttachTo, "Crew Pos Attach", "Multiblock Template");
                        else
                            blockCrew.CrewPositions.Add(cp);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(node, "MultiBlockFormation");
                        break;
                }
            }
        }

        /// <summary>
        /// One template block: how it spaces and wraps its elements, which block it is anchored to
        /// and by how much, the element types it accepts with their split weights, and the crew
        /// positions attached to it.
        /// </summary>
        public class Block
        {
            public string ID = "Unnamed Block";
            public UnitType.FormingStyle Forming;
            public int MaxCols;
            /// <summary>
            /// Index into the template's Blocks list; -1 means no anchor, so the block stays at the
            /// cleared origin.
            /// </summary>
            public int AnchorBlock = -1;
            public float SpacingX, SpacingY;
            public float XOffset, YOffset;
            public bool EdgeRelativeX = false, EdgeRelativeY = false;

            public List<int> ElementIndices = new List<int>();
            public List<float> ElementWeights = new List<float>();
            public List<CrewPosition> CrewPositions = new List<CrewPosition>();

            public Block(IXMLNode xr)
            {
                foreach (var attribute in xr.Attributes)
                {
                    switch (attribute.name)
                    {
                        case "SpacingX":
                            SpacingX = XmlHelper.ParseFloat(attribute.value);
                            break;
                        case "SpacingY":
                            SpacingY = XmlHelper.ParseFloat(attribute.value);
                            break;
                        case "Forming":
                            // Enum.Parse throws on a name that is not a FormingStyle member; the
                            // int.Parse and bool.Parse calls here throw the same way on malformed
                            // values.
                            Forming = (UnitType.FormingStyle)System.Enum.Parse(typeof(UnitType.FormingStyle), attribute.value);
                            break;
                        case "MaxCols":
                            MaxCols = int.Parse(attribute.value);
                            break;
                        case "Name":
                            ID = attribute.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "MultiBlockFormation Block" + ID);
                            break;
                    }
                }

                foreach (var node in xr.Children)
                {
                    if (node.type != XMLNodeType.Element)
                        continue;

                    switch (node.value)
                    {
                        case "Anchor":
                            ReadAnchor(node);
                            break;
                        case "Element":
                            ReadElement(node);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedElement(node, "MultiBlockFormation/Block " + ID);
                            break;
                    }
                }
            }

            /// <summary>
            /// Reads the Anchor child: offsets from the anchor block, and whether each is measured
            /// between edges rather than centres.
            /// </summary>
            void ReadAnchor(IXMLNode xr)
            {
                foreach (var attribute in xr.Attributes)
                {
                    switch (attribute.name)
                    {
                        case "XOffset":
                            XOffset = XmlHelper.ParseFloat(attribute.value);
                            break;
                        case "YOffset":
                            YOffset = XmlHelper.ParseFloat(attribute.value);
                            break;
                        case "AnchorBlock":
                            AnchorBlock = int.Parse(attribute.value);
                            break;
                        case "EdgeRelativeX":
                            EdgeRelativeX = bool.Parse(attribute.value);
                            break;
                        case "EdgeRelativeY":
                            EdgeRelativeY = bool.Parse(attribute.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "MultiBlockFormation Block" + ID);
                            break;
                    }
                }
            }

            /// <summary>
            /// Adds one accepted element type, with Index defaulting to 0 and Weight to 1. Both
            /// lists grow together, so their entries stay paired by position.
            /// </summary>
            void ReadElement(IXMLNode xr)
            {
                int index = 0;
                float weight = 1f;

                foreach (var attribute in xr.Attributes)
                {
                    switch (attribute.name)
                    {
                        case "Index":
                            index = int.Parse(attribute.value);
                            break;
                        case "Weight":
                            weight = XmlHelper.ParseFloat(attribute.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "MultiBlockFormation Block" + ID);
                            break;
                    }
                }
                ElementIndices.Add(index);
                ElementWeights.Add(weight);
            }
        }

        /// <summary>
        /// A crew slot on a block: which element type fills it, which block it attaches to, and
        /// which bone of the unit's model supplies its offset and facing.
        /// </summary>
        public class CrewPosition
        {
            public string ID;
            public string AttachTo;
            public string Bone;

            public int ElementIndex;
            public float Weight;
            public Vector3 Offset;
            public float Facing;

            public CrewPosition(IXMLNode xr)
            {
                foreach (var attribute in xr.Attributes)
                {
                    switch (attribute.name)
                    {
                        case "ElementIndex":
                            ElementIndex = int.Parse(attribute.value);
                            break;
                        case "AttachTo":
                            AttachTo = attribute.value;
                            break;
                        case "Bone":
                            Bone = attribute.value;
                            break;
                        case "Weight":
                            Weight = XmlHelper.ParseFloat(attribute.value);
                            break;
                        case "Name":
                            ID = attribute.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "MultiBlockFormation Crew" + ID);
                            break;
                    }
                }
            }

            /// <summary>
            /// Offset starts as the bone's own offset. When the bone has a parent, the offset is
            /// rotated by the parent's rotation and moved by the parent's offset, and the two
            /// rotations are combined; only the immediate parent is applied. Facing is the yaw in
            /// degrees of the combined rotation, as given by Unity's eulerAngles.
            /// </summary>
            public void SetOffsetAndRotation(UnitType ut)
            {
                var el = ut.Elements[0];
                var skel = el.Actors[0].Model.Skeleton;
                int boneNum = skel.GetBoneIndex(Bone);
                Debugging.MyDebug.Assert(boneNum != -1, "Units", ID + " Bone not found in crew position " + Bone);
                // When the bone is missing, every bone name in the skeleton is logged.
                if(boneNum == -1)
                {
                    foreach(var bn in skel.Bones)
                        Debugging.MyDebug.Info("Units", "Skeleton has bone " + bn.Name);
                }
                Offset = skel.Bones[boneNum].Offset;
                Quaternion overallRotation = skel.Bones[boneNum].Rotation;
                Debugging.MyDebug.Info("Units", "MBTemplate " + Bone + " " + Offset);
                if (skel.Bones[boneNum].ParentIndex != -1)
                {
                    int parNum = skel.Bones[boneNum].ParentIndex;
                    CoreBone par = skel.Bones[parNum];
                    var newOff = par.Rotation * Offset + par.Offset;
                    Offset = newOff;
                    overallRotation = par.Rotation * overallRotation;
                }
                Facing = overallRotation.eulerAngles.y;
                Debugging.MyDebug.Info("Units", "MBTemplate Rot " + Bone + " " + Offset + " Facing " + Facing);
            
            }
        }
    }
}
