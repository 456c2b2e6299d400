/*
 * Keeps a pooled spatial bucket for battle collision. Each holder stores up to four collidable
 * items, each with a 32-bit word that packs its offset from the holder's anchor point in 0.08 m
 * units, its radius, its alliance and its flags. When its four slots are full, a holder chains to
 * further holders with the same anchor. Callers get holders from Allocate, fill them with
 * AddElement or AddOrUpdateElement, query them by circle overlap or by a line segment in the XZ
 * plane, and hand the whole chain back with Free. Holders come from a static free list that grows
 * in batches of 1000, and when an order-execution phase ends the pool size is compared with the
 * number ever created to flag holders that were never returned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    class ProxyHolder
    {
        const float UNIT = 0.08f;	// in metres
        /// <summary>
        /// Metres-to-units factor, 12.5. A distance of 1 m becomes 12.5 units and is truncated to
        /// 12 when cast to an integer type.
        /// </summary>
        const float M2UNIT = 1f / UNIT;
        /// <summary>
        /// Packed layout, high to low bits: x offset 7 bits (25–31), y offset 7 bits (18–24), mass
        /// 3 bits (15–17), radius2 6 bits (9–14), blocking bit 8, non-element bit 7, alliance bit
        /// 6, radius 6 bits (0–5).
        /// </summary>
        const uint xOffsetMask =    0xFE000000;
        const int xOffsetShift = 25;
        const uint yOffsetMask =    0x01FC0000;
        const int yOffsetShift = 18;
        const uint massMask =       0x00038000;
        const int massShift = 15;
        const uint radius2Mask =    0x00007E00;
        const uint radius2Shift = 9;    // not yet used
        const uint blockingMask =   0x00000100;
        const uint nonElementMask=  0x00000080;
        const int nonElementShift = 7;
        const uint allianceMask =   0x00000040;
        const int allianceShift = 6;
        const uint radiusMask =     0x0000003F;

        /// <summary>
        /// Anchor point of the holder in metres; y lines up with world z in the line tests, and
        /// every packed offset in the chain is relative to this point.
        /// </summary>
        public float x;
        public float y;

        /// <summary>
        /// Packed info for the matching element slot. It is zero whenever that slot is empty, which
        /// Remove, Init, RemoveAnyOverlappedElement and the copy-down methods all keep.
        /// </summary>
        uint p1;
        uint p2;
        uint p3;
        uint p4;
        /// <summary>
        /// AddElement fills slots lowest first, but RemoveAnyOverlappedElement can leave a gap in
        /// any slot, so every reader tests each slot for null.
        /// </summary>
        CollidableItem element1;
        CollidableItem element2;
        CollidableItem element3;
        CollidableItem element4;
        /// <summary>
        /// Overflow holder with the same anchor, used once all four slots here are taken; null at
        /// the end of the chain.
        /// </summary>
        ProxyHolder next;

        /// <summary>
        /// Reused result buffers for GetAllIntersectingElementOnLine. Each call clears them, so a
        /// returned list is only valid until the next such call on any holder.
        /// </summary>
        static BetterList<CollidableItem> intersectingElements = new BetterList<CollidableItem>();
        static BetterList<float> intersectingDistances = new BetterList<float>();

        //*** Static data

        static List<ProxyHolder> freeList = new List<ProxyHolder>(3000);
        /// <summary>
        /// Counts every holder ever created, while freeList holds the unused ones. The two match
        /// only when every holder has been returned.
        /// </summary>
        static int numAllocated = 0;
        
        //*** Ctor / dtor

        ProxyHolder()
        {
        }

        /// <summary>
        /// Runs once before the class is first used and hooks the phase-end event, so the pool
        /// check needs no explicit setup.
        /// </summary>
        static ProxyHolder()
        {
            GameController.NotifyPhaseEnding += new Action(GameController_NotifyPhaseEnding);
        }

        /// <summary>
        /// Returns this holder and every holder linked after it to the pool, breaking each link so
        /// a later Allocate finds next null. Slots are not cleared here; Init clears them when a
        /// holder is handed out again. The caller must drop all references to the chain afterwards.
        /// </summary>
        public void Free()
        {
            ProxyHolder ph = next;

            freeList.Add(this);

            while (ph != null)
            {
                freeList.Add(ph);
                var nextHolder = ph.next;
                ph.next = null;
                ph = nextHolder;
            }

            next = null;
        }

        /// <summary>
        /// Packs pos relative to the anchor together with the caller's constant radius, alliance
        /// and flag bits, then stores it in the first empty slot of the chain, adding a holder when
        /// all slots are full. No duplicate check is made, so adding the same item twice gives it
        /// two slots.
        /// </summary>
        public void AddElement(CollidableItem el, Vector2 pos, uint constantProxyInfo)
        {
            uint proxyInfo = CalcProxyInfo(pos, constantProxyInfo);
            AddElement(el, proxyInfo);
        }

        /// <summary>
        /// Packs the same way as AddElement. If el already sits in a slot, only its packed info is
        /// replaced; otherwise el goes into the first slot of a new holder linked after the last
        /// one searched.
        /// </summary>
        public void AddOrUpdateElement(CollidableItem el, Vector2 pos, uint constantProxyInfo)
        {
            uint proxyInfo = CalcProxyInfo(pos, constantProxyInfo);
            AddOrUpdateElement(el, proxyInfo);
        }

        /// <summary>
        /// Clears the first slot holding el and pulls one entry from the next holder down into it,
        /// so gaps are filled from behind. When el is found further down, that holder is unlinked
        /// and freed if nothing is left in it. An item not in the chain leaves everything
        /// unchanged.
        /// </summary>
        public void Remove(CollidableItem el)
        {
            if (element1 == el)
            {
                element1 = null;
                p1 = 0;
                CopyDownFromNext1();
            }
            else if (element2 == el)
            {
                element2 = null;
                p2 = 0;
                CopyDownFromNext2();
            }
            else if (element3 == el)
            {
                element3 = null;
                p3 = 0;
                CopyDownFromNext3();
            }
            else if (element4 == el)
            {
                element4 = null;
                p4 = 0;
                CopyDownFromNext4();
            }
            else if (next != null)
            {
                next.Remove(el);
                // next is known non-null here, which FreeEmptyLinkedHolder needs because it reads
                // next's slots without a check.
                FreeEmptyLinkedHolder();
            }
        }

        // All that matters is that only enemies will return ElementProxies
        public CollidableItem GetCollidingEnemyOrBlocker(CollidableItem el, Vector2 pos, float radius, int battleAlliance, bool blocker)
        {
            // Proxies go to the overload below so that items belonging to the same element as the
            // proxy are skipped too.
            if (el.IsElementProxy)
                return GetCollidingEnemyOrBlocker((el as ElementCollisionProxy), pos, radius, battleAlliance, blocker);

            ProxyHolder ph = this;
            // Returns the first item in chain order whose circle overlaps pos and radius and which
            // is either blocking (only counted when blocker is true) or has an alliance bit
            // different from battleAlliance. Example: battleAlliance 0 gives 0 here, so a
            // building, whose alliance bit is always set, counts as an enemy; with battleAlliance
            // 1 a building only matches when blocker is true.
            uint mustBeAgainstAlliance = (uint)battleAlliance << allianceShift;
			// With blocker false this is zero and the blocking test never passes, leaving only the
			// alliance test.
			uint mustBeBlocking = blocker ? blockingMask : (uint)0;

			while (ph != null)
			{
                CollidableItem p = ph.element1;
                // The querying item is skipped so it never collides with its own entry.
                if (p != null && p != el)
                {
                    uint p1 = ph.p1;
                    if ((p1 & mustBeBlocking) != 0 || (p1 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p1))
                            return p;
                    }
                }

                p = ph.element2;
                if (p != null && p != el)
                {
                    uint p2 = ph.p2;
                    if ((p2 & mustBeBlocking) != 0 || (p2 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p2))
                            return p;
                    }
                }

                p = ph.element3;
                if (p != null && p != el)
                {
                    uint p3 = ph.p3;
                    if ((p3 & mustBeBlocking) != 0 || (p3 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p3))
                            return p;
                    }
                }

                p = ph.element4;
                if (p != null && p != el)
                {
                    uint p4 = ph.p4;
                    if ((p4 & mustBeBlocking) != 0 || (p4 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p4))
                            return p;
                    }
                }

                ph = ph.next;
			}

			return null;
        }

        // All that matters is that only enemies will return ElementProxies
        public CollidableItem GetCollidingEnemyOrBlocker(ElementCollisionProxy proxy, Vector2 pos, float radius, int battleAlliance, bool blocker)
        {
            // The proxy's owning element. Below, entries that are that element, or any item
            // reporting it as its element, are skipped, so an element's own proxies never hit each
            // other or the element.
            ElementController el = proxy.GetElement();

            ProxyHolder ph = this;
            uint mustBeAgainstAlliance = (uint)battleAlliance << allianceShift;
			uint mustBeBlocking = blocker ? blockingMask : (uint)0;

			while (ph != null)
			{
                CollidableItem p = ph.element1;
                if (p != null && p != el && p.GetElement() != el)
                {
                    uint p1 = ph.p1;
                    if ((p1 & mustBeBlocking) != 0 || (p1 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p1))
                            return p;
                    }
                }

                p = ph.element2;
                if (p != null && p != el && p.GetElement() != el)
                {
                    uint p2 = ph.p2;
                    if ((p2 & mustBeBlocking) != 0 || (p2 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p2))
                            return p;
                    }
                }

                p = ph.element3;
                if (p != null && p != el && p.GetElement() != el)
                {
                    uint p3 = ph.p3;
                    if ((p3 & mustBeBlocking) != 0 || (p3 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p3))
                            return p;
                    }
                }

                p = ph.element4;
                if (p != null && p != el && p.GetElement() != el)
                {
                    uint p4 = ph.p4;
                    if ((p4 & mustBeBlocking) != 0 || (p4 & allianceMask) != mustBeAgainstAlliance)	// If we are a blocker, don't need to be an enemy
                    {
                        if (TestCollision(pos, radius, p4))
                            return p;
                    }
                }

                ph = ph.next;
			}

			return null;
        }

        /// <summary>
        /// Circle-overlap test for slot 1 against a query circle; an empty slot never intersects.
        /// The other three methods do the same for their slots.
        /// </summary>
        internal bool P1IntersectsRadius(Vector2 pos, float radius)
        {
            if (element1 == null)
                return false;

            return TestCollision(pos, radius, p1);
        }

        internal bool P2IntersectsRadius(Vector2 pos, float radius)
        {
            if (element2 == null)
                return false;

            return TestCollision(pos, radius, p2);
        }

        internal bool P3IntersectsRadius(Vector2 pos, float radius)
        {
            if (element3 == null)
                return false;

            return TestCollision(pos, radius, p3);
        }

        internal bool P4IntersectsRadius(Vector2 pos, float radius)
        {
            if (element4 == null)
                return false;

            return TestCollision(pos, radius, p4);
        }

        /// <summary>
        /// Finds the item whose circle the segment from startPos to endPos meets nearest to
        /// startPos, working in the XZ plane and then checking height. Each test gets the best
        /// fraction so far as its limit, so a later item must be strictly nearer to replace it, and
        /// ties keep the earlier slot. Element entries of unitToIgnore are skipped; non-element
        /// entries bypass that check. Returns null if nothing is hit.
        /// </summary>
        internal CollidableItem GetFirstIntersectingElementOnLine(Vector3 startPos, Vector3 endPos, GameUnit unitToIgnore)
        {
            // Segment direction flattened to XZ. lineLength is kept to turn a projected distance
            // into a fraction of the segment.
            Vector2 normLine = new Vector2(endPos.x - startPos.x, endPos.z - startPos.z);
            float lineLength = normLine.magnitude;
            normLine.Normalize();

            CollidableItem intersection = null;
            // float.MaxValue marks no hit so far, the same value TestElementIntersectsLine returns
            // for a miss.
            float intersectionAmt = float.MaxValue;	// Similar to BulletController.NO_HIT
            if (element1 != null)
            {
                if (!IsElement(p1) || element1.GetElement().Unit != unitToIgnore)
                {
                    float distAlongLine = TestElementIntersectsLine(element1, p1, startPos, endPos, normLine, lineLength, intersectionAmt);
                    if (distAlongLine != float.MaxValue)
                    {
                        intersection = element1;
                        intersectionAmt = distAlongLine;
                    }
                }
            }

            if (element2 != null)
            {
                if(!IsElement(p2) || element2.GetElement().Unit != unitToIgnore)
                {
                    float distAlongLine = TestElementIntersectsLine(element2, p2, startPos, endPos, normLine, lineLength, intersectionAmt);
                    if (distAlongLine != float.MaxValue)
                    {
                        intersection = element2;
                        intersectionAmt = distAlongLine;
                    }
                }
            }

            if (element3 != null)
            {
                if(!IsElement(p3) || element3.GetElement().Unit != unitToIgnore)
                {
                    float distAlongLine = TestElementIntersectsLine(element3, p3, startPos, endPos, normLine, lineLength, intersectionAmt);
                    if (distAlongLine != float.MaxValue)
                    {
                        intersection = element3;
                        intersectionAmt = distAlongLine;
                    }
                }
            }

            if (element4 != null)
            {
                if(!IsElement(p4) || element4.GetElement().Unit != unitToIgnore)
                {
                    float distAlongLine = TestElementIntersectsLine(element4, p4, startPos, endPos, normLine, lineLength, intersectionAmt);
                    if (distAlongLine != float.MaxValue)
                    {
                        intersection = element4;
                        intersectionAmt = distAlongLine;
                    }
                }
            }

            // The head's slots were tested above; the loop continues with the linked holders.
            ProxyHolder p = next;
            while (p != null)
            {
                if (p.element1 != null)
                {
                    if (!IsElement(p.p1) || p.element1.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element1, p.p1, startPos, endPos, normLine, lineLength, intersectionAmt);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersection = p.element1;
                            intersectionAmt = distAlongLine;
                        }
                    }
                }

                if (p.element2 != null)
                {
                    if (!IsElement(p.p2) || p.element2.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element2, p.p2, startPos, endPos, normLine, lineLength, intersectionAmt);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersection = p.element2;
                            intersectionAmt = distAlongLine;
                        }
                    }
                }

                if (p.element3 != null)
                {
                    if (!IsElement(p.p3) || p.element3.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element3, p.p3, startPos, endPos, normLine, lineLength, intersectionAmt);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersection = p.element3;
                            intersectionAmt = distAlongLine;
                        }
                    }
                }

                if (p.element4 != null)
                {
                    if (!IsElement(p.p4) || p.element4.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element4, p.p4, startPos, endPos, normLine, lineLength, intersectionAmt);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersection = p.element4;
                            intersectionAmt = distAlongLine;
                        }
                    }
                }

                p = p.next;
            }

            return intersection;
        }

        /// <summary>
        /// Collects every item the segment hits, tested as in GetFirstIntersectingElementOnLine but
        /// with no distance limit, and returns them ordered nearest first by their fraction along
        /// the segment. The returned list is the shared static buffer, so callers must finish with
        /// it or copy it before the next call.
        /// </summary>
        internal BetterList<CollidableItem> GetAllIntersectingElementOnLine(Vector3 startPos, Vector3 endPos, GameUnit unitToIgnore)
        {
            intersectingElements.Clear();
            intersectingDistances.Clear();

            Vector2 normLine = new Vector2(endPos.x - startPos.x, endPos.z - startPos.z);
            float lineLength = normLine.magnitude;
            normLine.Normalize();

            ProxyHolder p = this;
            while (p != null)
            {
                if (p.element1 != null)
                {
                    if (!IsElement(p.p1) || p.element1.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element1, p.p1, startPos, endPos, normLine, lineLength, float.MaxValue);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersectingElements.Add(p.element1);
                            intersectingDistances.Add(distAlongLine);
                        }
                    }
                }

                if (p.element2 != null)
                {
                    if (!IsElement(p.p2) || p.element2.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element2, p.p2, startPos, endPos, normLine, lineLength, float.MaxValue);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersectingElements.Add(p.element2);
                            intersectingDistances.Add(distAlongLine);
                        }
                    }
                }

                if (p.element3 != null)
                {
                    if (!IsElement(p.p3) || p.element3.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element3, p.p3, startPos, endPos, normLine, lineLength, float.MaxValue);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersectingElements.Add(p.element3);
                            intersectingDistances.Add(distAlongLine);
                        }
                    }
                }

                if (p.element4 != null)
                {
                    if (!IsElement(p.p4) || p.element4.GetElement().Unit != unitToIgnore)
                    {
                        float distAlongLine = TestElementIntersectsLine(p.element4, p.p4, startPos, endPos, normLine, lineLength, float.MaxValue);
                        if (distAlongLine != float.MaxValue)
                        {
                            intersectingElements.Add(p.element4);
                            intersectingDistances.Add(distAlongLine);
                        }
                    }
                }
                p = p.next;
            }

            // Two hits are ordered by a single swap of the item list, which is the only list
            // returned. Three or more are paired with their distances, sorted, and copied back.
            if (intersectingElements.size > 1)
            {
                if (intersectingElements.size == 2)
                {
                    if (intersectingDistances[1] < intersectingDistances[0])
                    {
                        CollidableItem temp = intersectingElements[0];
                        intersectingElements[0] = intersectingElements[1];
                        intersectingElements[1] = temp;
                    }
                }
                else
                {
                    // This path allocates a new pair list on every call that finds three or more
                    // hits.
                    BetterList<Neutronium.Pair<CollidableItem, float>> tempList = new BetterList<Neutronium.Pair<CollidableItem, float>>();
                    for (int i = 0; i < intersectingElements.size; i++)
                        tempList.Add(new Neutronium.Pair<CollidableItem, float>(intersectingElements[i], intersectingDistances[i]));

                    tempList.Sort((Neutronium.Pair<CollidableItem, float> x, Neutronium.Pair<CollidableItem, float> y) =>
                    {
                        // Ascending by fraction. For example, hits at 0.7, 0.2 and 0.5 come back
                        // in the order 0.2, 0.5, 0.7.
                        return x.second < y.second ? -1 : x.second == y.second ? 0 : 1;
                    });

                    for (int i = 0; i < intersectingElements.size; i++)
                        intersectingElements[i] = tempList[i].first;
                }
            }

            return intersectingElements;
        }

        /// <summary>
        /// Appends every item in the chain whose circle overlaps pos and radius and skips items
        /// already present, so one list can gather results from several holders without duplicates.
        /// Contains makes each insert linear in the list size.
        /// </summary>
        internal void AddElementsInRadius(Vector2 pos, float radius, List<CollidableItem> collidingElements)
        {
            ProxyHolder p = this;

            while (p != null)
            {
                if (p.P1IntersectsRadius(pos, radius) && !collidingElements.Contains(p.element1))
                    collidingElements.Add(p.element1);

                if (p.P2IntersectsRadius(pos, radius) && !collidingElements.Contains(p.element2))
                    collidingElements.Add(p.element2);

                if (p.P3IntersectsRadius(pos, radius) && !collidingElements.Contains(p.element3))
                    collidingElements.Add(p.element3);

                if (p.P4IntersectsRadius(pos, radius) && !collidingElements.Contains(p.element4))
                    collidingElements.Add(p.element4);

                p = p.next;
            }
        }

        /// <summary>
        /// Clears every slot in the chain that holds item and whose packed circle overlaps pos and
        /// radius. Slots are left as gaps rather than compacted, and AddElement reuses them later.
        /// If anything was cleared, linked holders left empty are unlinked and freed; the head
        /// holder itself is never freed here.
        /// </summary>
        internal void RemoveAnyOverlappedElement(CollidableItem item, Vector2 pos, float radius)
        {
            bool removedAnElement = false;
            ProxyHolder p = this;

            while (p != null)
            {
                if (p.element1 == item && p.P1IntersectsRadius(pos, radius))
                {
                    p.element1 = null;
                    p.p1 = 0;
                    removedAnElement = true;
                }

                if (p.element2 == item && p.P2IntersectsRadius(pos, radius))
                {
                    p.element2 = null;
                    p.p2 = 0;
                    removedAnElement = true;
                }

                if (p.element3 == item && p.P3IntersectsRadius(pos, radius))
                {
                    p.element3 = null;
                    p.p3 = 0;
                    removedAnElement = true;
                }

                if (p.element4 == item && p.P4IntersectsRadius(pos, radius))
                {
                    p.element4 = null;
                    p.p4 = 0;
                    removedAnElement = true;
                }

                p = p.next;
            }

            if (removedAnElement)
            {
                p = this;

                // The loop stops before the tail because FreeEmptyLinkedHolder reads p.next and
                // needs it non-null.
                while (p != null && p.next != null)
                {
                    p.FreeEmptyLinkedHolder();
                    p = p.next;
                }
            }
        }

        /// <summary>
        /// Builds the position-independent part of an element's packed info: radius in 0.08 m units
        /// in the low 6 bits, allianceID shifted to the alliance bit, and the blocking flag.
        /// Example: a radius of 1 m gives 12.5, cast to 12 units, which decodes back to 0.96 m. A
        /// radius of 6 m gives 75 units, which the 6-bit mask turns into 11, so radii from 5.12 m
        /// up wrap around.
        /// </summary>
        public static uint CreateConstantElementProxyInfo(int allianceID, bool blocking, float radius)
        {
            byte byteRadius = (byte)(radius * M2UNIT);
            byteRadius &= (byte)radiusMask;
            uint res = (uint)byteRadius |((uint)allianceID << allianceShift);
            if(blocking)
                res |= blockingMask;
            return res;
        }

        /// <summary>
        /// Building info uses the same radius packing. It is always blocking, has the alliance bit
        /// set, and carries the non-element flag, so line queries skip the unit check for it.
        /// </summary>
        public static uint CreateConstantBuildingProxyInfo(float radius)
        {
            byte byteRadius = (byte)(radius * M2UNIT);
            byteRadius &= (byte)radiusMask;
            uint res = byteRadius | allianceMask;
            res |= blockingMask;
            res |= nonElementMask;
            return res;
        }

        /// <summary>
        /// Pops the most recently freed holder, creating 1000 more when the pool is empty, and
        /// resets it to an empty holder anchored at xPos, yPos. A holder still carrying a link is
        /// logged as an error but is handed out anyway after Init clears the link.
        /// </summary>
        public static ProxyHolder Allocate(float xPos, float yPos)
        {
            if (freeList.Count == 0)
                AllocateMore(1000);

            ProxyHolder ph;
            int len = freeList.Count - 1;
            ph = freeList[len];
            freeList.RemoveAt(len);

            if (ph.next != null)
            {
                MyDebug.Error("Battle", "Allocating proxy holder with existing link");
            }

            ph.Init(xPos, yPos);
            return ph;
        }

        /// <summary>
        /// Logs a warning when fewer holders sit in the pool than were ever created, which means
        /// some chain was never passed to Free.
        /// </summary>
        public static void IntegrityCheck()
        {
            if(freeList.Count != numAllocated)
                MyDebug.Warning("Battle", "Not all proxy holders freed. Free " + freeList.Count + " Allocated " + numAllocated);
        }

        //*** Private methods

        void Init(float xPos, float yPos)
        {
            // Resets the anchor, all slots, the packed info and the link so a reused holder starts
            // empty.
            x = xPos;
            y = yPos;

            element1 = element2 = element3 = element4 = null;

            p1 = p2 = p3 = p4 = 0;

            next = null;
        }

        /// <summary>
        /// Fills slot 1, just emptied by Remove, with the first occupied slot of the next holder,
        /// then frees that holder if the move left it empty. Only one entry moves, so later holders
        /// may keep gaps. CopyDownFromNext2 to 4 do the same for their own slots.
        /// </summary>
        void CopyDownFromNext1()
        {
            if (next == null)
                return;

            if (next.element1 != null)
            {
                element1 = next.element1;
                p1 = next.p1;
                next.element1 = null;				
                next.p1 = 0;
            }
            else if (next.element2 != null)
            {
                element1 = next.element2;
                p1 = next.p2;
                next.element2 = null;				
                next.p2 = 0;
            }
            else if (next.element3 != null)
            {
                element1 = next.element3;
                p1 = next.p3;
                next.element3 = null;				
                next.p3 = 0;
            }
            else if (next.element4 != null)
            {
                element1 = next.element4;
                p1 = next.p4;
                next.element4 = null;				
                next.p4 = 0;
            }

            FreeEmptyLinkedHolder();
        }

        void CopyDownFromNext2()
        {
            if (next == null)
                return;

            if (next.element1 != null)
            {
                element2 = next.element1;
                p2 = next.p1;
                next.element1 = null;				
                next.p1 = 0;
            }
            else if (next.element2 != null)
            {
                element2 = next.element2;
                p2 = next.p2;
                next.element2 = null;				
                next.p2 = 0;
            }
            else if (next.element3 != null)
            {
                element2 = next.element3;
                p2 = next.p3;
                next.element3 = null;				
                next.p3 = 0;
            }
            else if (next.element4 != null)
            {
                element2 = next.element4;
                p2 = next.p4;
                next.element4 = null;				
                next.p4 = 0;
            }

            FreeEmptyLinkedHolder();
        }

        void CopyDownFromNext3()
        {
            if (next == null)
                return;

            if (next.element1 != null)
            {
                element3 = next.element1;
                p3 = next.p1;
                next.element1 = null;				
                next.p1 = 0;
            }
            else if (next.element2 != null)
            {
                element3 = next.element2;
                p3 = next.p2;
                next.element2 = null;				
                next.p2 = 0;
            }
            else if (next.element3 != null)
            {
                element3 = next.element3;
                p3 = next.p3;
                next.element3 = null;				
                next.p3 = 0;
            }
            else if (next.element4 != null)
            {
                element3 = next.element4;
                p3 = next.p4;
                next.element4 = null;				
                next.p4 = 0;
            }

            FreeEmptyLinkedHolder();
        }

        void CopyDownFromNext4()
        {
            if (next == null)
                return;

            if (next.element1 != null)
            {
                element4 = next.element1;
                p4 = next.p1;
                next.element1 = null;				
                next.p1 = 0;
            }
            else if (next.element2 != null)
            {
                element4 = next.element2;
                p4 = next.p2;
                next.element2 = null;
                next.p2 = 0;
            }
            else if (next.element3 != null)
            {
                element4 = next.element3;
                p4 = next.p3;
                next.element3 = null;
                next.p3 = 0;
            }
            else if (next.element4 != null)
            {
                element4 = next.element4;
                p4 = next.p4;
                next.element4 = null;
                next.p4 = 0;
            }

            FreeEmptyLinkedHolder();
        }

        /// <summary>
        /// Unlinks and frees next when all four of its slots are empty, splicing the rest of the
        /// chain onto this holder; next must be non-null. Its link is cleared before Free so that
        /// Free returns only that one holder and not the holders now relinked here.
        /// </summary>
        void FreeEmptyLinkedHolder()
        {
            if (next.element1 == null && next.element2 == null && next.element3 == null && next.element4 == null)
            {
                ProxyHolder ph = next;
                next = next.next;
                ph.next = null;
                ph.Free();
            }
        }

        /// <summary>
        /// Packs pos as an offset from the anchor in whole 0.08 m units, truncated toward zero,
        /// into the top two 7-bit fields, then ORs in the constant bits. Example: anchor x 10 and
        /// pos.x 9.7 give -0.3 m, or -3.75 units, which truncates to -3 and byte 253. Shifting by
        /// 25 keeps the low 7 bits, 125, which TestCollision decodes as 125 - 128 = -3, or -0.24 m.
        /// Decoding covers only -64 to 63 units.
        /// </summary>
        uint CalcProxyInfo(Vector2 pos, uint constantProxyInfo)
        {
            float xDiff = pos.x - x;
            float yDiff = pos.y - y;
            xDiff *= M2UNIT;
            yDiff *= M2UNIT;

            sbyte xd = (sbyte)xDiff;
            sbyte yd = (sbyte)yDiff;

            uint res = ((uint)((byte)xd)) << xOffsetShift;
            res |= ((uint)((byte)yd)) << yOffsetShift;
            res |= constantProxyInfo;
            return res;
        }

        /// <summary>
        /// Puts el in the first empty slot of this holder, or else recurses down the chain. A new
        /// holder is allocated at the same anchor so its offsets decode against the same point.
        /// </summary>
        void AddElement(CollidableItem el, uint proxyInfo)
        {
            if (element1 == null)
            {
                element1 = el;
                p1 = proxyInfo;
            }
            else if (element2 == null)
            {
                element2 = el;
                p2 = proxyInfo;
            }
            else if (element3 == null)
            {
                element3 = el;
                p3 = proxyInfo;
            }
            else if (element4 == null)
            {
                element4 = el;
                p4 = proxyInfo;
            }
            else if (next != null)
            {
                next.AddElement(el, proxyInfo);
            }
            else
            {
                next = ProxyHolder.Allocate(x, y);
                next.AddElement(el, proxyInfo);
            }
        }

        void AddOrUpdateElement(CollidableItem el, uint proxyInfo)
        {
            if (element1 == el)
            {
                p1 = proxyInfo;
            }
            else if (element2 == el)
            {
                p2 = proxyInfo;
            }
            else if (element3 == el)
            {
                p3 = proxyInfo;
            }
            else if (element4 == el)
            {
                p4 = proxyInfo;
            }
            else if (next != null)
            {
                next.AddOrUpdateElement(el, proxyInfo);
            }
            else
            {
                next = ProxyHolder.Allocate(x, y);
                next.AddElement(el, proxyInfo);
            }
        }

        /// <summary>
        /// Decodes the entry's radius and centre and reports whether its circle overlaps the query
        /// circle; touching counts as overlap. Offset fields read 64–127 as -64 to -1. Cheap
        /// per-axis rejections run before the squared-distance test. Example: radius field 5 (0.4
        /// m) and query radius 0.3 give dist 0.7; a centre 0.5 m off in both X and Y passes the
        /// axis tests, but 0.25 + 0.25 = 0.5 exceeds 0.49, so there is no hit.
        /// </summary>
        bool TestCollision(Vector2 pos, float radius, uint p)
        {
            byte radius8 = (byte)(p & radiusMask);
            float r = radius8 * UNIT;

            float dist = r + radius;

            int sx = (int)((p & xOffsetMask) >> xOffsetShift);
            if (sx >= 64)
                sx -= 128;

            float x1 = x + sx * UNIT;

            float xDiff = pos.x - x1;
            if (xDiff > dist || xDiff < -dist)
                return false;		// Too far away in X

            int sy = (int)((p & yOffsetMask) >> yOffsetShift);
            if (sy >= 64)
                sy -= 128;

            float y1 = y + sy * UNIT;

            float yDiff = pos.y - y1;
            if (yDiff > dist || yDiff < -dist)
                return false;		// Too far away in Y

            if (xDiff * xDiff + yDiff * yDiff > dist * dist)
                return false;		// Too far away overall

            return true;
        }

        /// <summary>
        /// Returns the fraction of the segment, from 0 at startPos to 1 at endPos, at which the
        /// line passes the entry's centre, or float.MaxValue for a miss. A miss is any of these: a
        /// perpendicular XZ distance above the radius, a fraction not below maxDistToConsider, a
        /// nearest endpoint outside the circle when the projection falls past it, or a point above
        /// the item's top or below the terrain. Example: start at x 0, end at x 10, centre at x 4
        /// on the line gives 0.4.
        /// </summary>
        float TestElementIntersectsLine(CollidableItem element, uint p, Vector3 startPos, Vector3 endPos, Vector2 normLine, float lineLength, float maxDistToConsider)
        {
            byte radius8 = (byte)(p & radiusMask);
            float r = radius8 * UNIT;

            int sx = (int)((p & xOffsetMask) >> xOffsetShift);
            if (sx >= 64)
                sx -= 128;

            float x1 = x + sx * UNIT;

            int sy = (int)((p & yOffsetMask) >> yOffsetShift);
            if (sy >= 64)
                sy -= 128;

            float y1 = y + sy * UNIT;

            Vector2 startToElement = new Vector2(x1 - startPos.x, y1 - startPos.z);
            float distFromStartPos = Vector2.Dot(startToElement, normLine);

            // Squared perpendicular distance by Pythagoras: the squared distance to the centre
            // minus the squared projection along the line.
            float sqrperpFromLine = startToElement.sqrMagnitude - distFromStartPos * distFromStartPos;
            if (sqrperpFromLine > r * r)
                return float.MaxValue;
			
            float startToElementMag = startToElement.magnitude;

            float distAlongLineToElement = distFromStartPos / lineLength;

            // This is checked before clamping, so a projection behind startPos always passes this
            // limit.
            if (distAlongLineToElement >= maxDistToConsider)
                return float.MaxValue;

            if (distAlongLineToElement < 0)
            {
                // Outside of startPos
                if (startToElement.magnitude > r)
                    return float.MaxValue;

                distAlongLineToElement = 0;
            }
            else if (distAlongLineToElement > 1f)
            {
                Vector2 endToElement = new Vector2(x1 - endPos.x, y1 - endPos.z);
                if (endToElement.sqrMagnitude > r * r)
                    return float.MaxValue;

                distAlongLineToElement = 1f;
            }
			
            // The fraction is applied to the full 3D segment, so the height checks use the
            // segment's actual height at the hit point.
            Vector3 lineDiff = endPos - startPos;
            Vector3 closestPosOnLine = startPos + lineDiff * distAlongLineToElement;
            if (closestPosOnLine.y > element.ItemTop)
                return float.MaxValue;

            float height = HeightMapManager.GetHeightAtPoint(closestPosOnLine.x, closestPosOnLine.z);
            if (closestPosOnLine.y < height)
                return float.MaxValue;
			
            return distAlongLineToElement;
        }

        /// <summary>
        /// Building entries carry the non-element bit; all other entries count as elements.
        /// </summary>
        bool IsElement(uint p)
        {
            return (p & nonElementMask) == 0;
        }

        //*** Private static methods

        static void AllocateMore(int num)
        {
            // Grows the pool and the created count together, which keeps IntegrityCheck's
            // comparison valid.
            for (int i = 0; i < num; i++)
                freeList.Add(new ProxyHolder());
            numAllocated += num;
            MyDebug.Info("Battle", "Num proxy holders allocated " + numAllocated);
        }

        static void GameController_NotifyPhaseEnding()
        {
            // The pool check runs only when the ending phase is order execution.
            if (GameController.CurrentPhase == GameController.GamePhase.OrderExecution)
                IntegrityCheck();
        }
    }
}
