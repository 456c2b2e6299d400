using System;
using System.Linq;

using UE = UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Battle;

using Neutronium;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl {
    /// <summary>
    /// A Collision set is made up of multiple proxies based on the width/length of the element.
    /// This class handles all the management
    /// for the collision testing and managing the many proxies in the set
    /// </summary>
    class MultiProxyCollisionSet {
        /// <summary>
        /// Row-major grid, with index = row * numProxiesWide + column; row 0 is the front row.
        /// </summary>
        ElementCollisionProxy[] collisionProxies;

        float proxySeparationX;
        float proxySeparationY;
        float proxyRadius;
        float centerYOffest;
        int numProxiesWide;
        int numProxiesLong;
        uint proxyInfo;

        GameUnit unit;
        ElementController element;

        bool blocking;

        /// <summary>
        /// Create a collision set that is based on the width/length of the provided element
        /// to ensure full collision testing for the whole body. The proxies are placed so that
        /// i overlap by a specified amount to avoid "holes" in the test avoidance. The amoung
        /// of horizontal/forward distance to avoid can be passed in and will move the centre of the
        /// proxy sets forward by that amoung to give better collision avoidance
        /// </summary>
        public MultiProxyCollisionSet( ElementController el, float proxyRadius, float centerYOffset ) {
            // Counts round up so the proxies cover the whole width and depth. Example: width 5,
            // radius 1 gives 3 proxies.
            this.numProxiesWide = Utils.DivideRoundingUp( (double)el.Element.Width, (double)( proxyRadius * 2f ) );
            this.numProxiesLong = Utils.DivideRoundingUp( (double)el.Element.Depth, (double)( proxyRadius * 2f ) );

            this.proxyRadius = proxyRadius;
            this.centerYOffest = centerYOffset;
 
            // Spacing spreads the outer proxies edge to edge. Example: width 5, radius 1, 3
            // proxies gives (5-2)/2 = 1.5. A single proxy gets zero spacing.
            this.proxySeparationX = numProxiesWide > 1 ? ( el.Element.Width - proxyRadius * 2f) / (numProxiesWide - 1 ) : 0f ;
            this.proxySeparationY = numProxiesLong > 1 ? ( el.Element.Depth - proxyRadius * 2f ) / ( numProxiesLong - 1 ) : 0f ;

            unit = el.Unit;
            element = el;

            collisionProxies = new ElementCollisionProxy[ numProxiesLong * numProxiesWide ];
        }

        /// <summary>
        /// Create a collision set that defines its size explicitly - doesn't align with the element size.
        /// For buildings mostly.
        /// </summary>
        public MultiProxyCollisionSet( ElementController el, int proxiesWide, int proxiesLong, float proxyRadius) {
            // Spacing is one diameter, so neighbouring proxies touch. The centre offset stays at
            // zero.
            this.numProxiesWide = proxiesWide;
            this.numProxiesLong = proxiesLong;

            this.proxyRadius = proxyRadius;
            this.proxySeparationX = proxySeparationY = proxyRadius * 2f;

            unit = el.Unit;
            element = el;

            collisionProxies = new ElementCollisionProxy[ numProxiesLong * numProxiesWide ];
        }

        public void CreateCollisionProxy( SoldierGridManager soldierGrid, bool initialBlocking = false ) {
            blocking = initialBlocking;
            // Every proxy in the set shares one info value encoding alliance, blocking state and
            // radius.
            proxyInfo = ProxyHolder.CreateConstantElementProxyInfo( unit.BattleAlliance, blocking, radius:proxyRadius );

            for ( int i = 0; i < numProxiesWide; i++ ) {
                for ( int j = 0; j < numProxiesLong; j++ ) {
                    int idx = j * numProxiesWide + i;

                    ElementCollisionProxy soldierProxy = new ElementCollisionProxy( this.element );

                    soldierProxy.proxyPosition = GetProxyPosition( i, j );
                    this.collisionProxies[ idx ] = soldierProxy;

                    soldierGrid.AddProxy( soldierProxy, soldierProxy.proxyPosition, proxyRadius, proxyInfo );

                    // add a marker along the closest edge of the collision set, so we can see the max collision distance
                    if ( j == 0 ) {
                        BattleDebugManager.AddBuildingCollisionMarker( soldierProxy.proxyPosition, proxyRadius );
                    }
                }
            }
        }

        /// <summary>
        /// Assumes CreateCollisionProxy has filled every slot; an empty slot would throw.
        /// </summary>
        internal void RemoveCollisionProxy( SoldierGridManager soldierGrid ) {
            if ( this.collisionProxies == null ) {
                return;
            }

            for ( int i = 0; i < this.collisionProxies.Length; i++ ) {
                soldierGrid.RemoveProxy( this.collisionProxies[ i ], this.collisionProxies[ i ].proxyPosition, proxyRadius );
            }
        }

        internal void UpdateCollisionProxy( SoldierGridManager soldierGrid, bool newBlocking ) {
            // Only rebuilds the info when blocking actually changes; positions are passed
            // unchanged.
            if ( blocking != newBlocking ) {
                blocking = newBlocking;
                proxyInfo = ProxyHolder.CreateConstantElementProxyInfo( unit.BattleAlliance, blocking, radius: proxyRadius );

                for ( int i = 0; i < this.collisionProxies.Length; i++ ) {
                    soldierGrid.UpdateProxy( this.collisionProxies[ i ], this.collisionProxies[ i ].proxyPosition, this.collisionProxies[ i ].proxyPosition, proxyRadius, proxyInfo );
                }
            }
        }

        /// <summary>
        /// Tests the whole grid placed at testPos and turned to testFacing.
        /// </summary>
        internal bool IsPositionClear( SoldierGridManager soldierGrid, UE.Vector2 testPos, float testFacing ) {
            for ( int i = 0; i < numProxiesWide; i++ ) {
                for ( int j = 0; j < numProxiesLong; j++ ) {
                    UE.Vector2 proxyPos = GameUtils.RotateAboutOrigin2DDegrees( GetProxyPosition( i, j ) - element.Position, element.Facing - testFacing );
                    proxyPos += testPos;

                    CollidableItem thingWithProxy = soldierGrid.GetCollidingEnemyOrBlocker( element, proxyPos, proxyRadius, true );

                    if ( thingWithProxy != null ) {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Recomputes each proxy from the element's current position and facing, then moves it from
        /// its stored old position. oldPos is not used.
        /// </summary>
        internal void UpdateSoldierGrid( SoldierGridManager soldierGrid, UE.Vector2 oldPos ) {
            for ( int i = 0; i < numProxiesWide; i++ ) {
                for ( int j = 0; j < numProxiesLong; j++ ) {
                    int idx = j*numProxiesWide + i;

                    UE.Vector2 oldProxyPos = this.collisionProxies[ idx ].proxyPosition;
                    UE.Vector2 newProxyPos = GetProxyPosition( i, j );

                    // The stored position must be updated before the next call, which uses it as
                    // the old position to remove from.
                    this.collisionProxies[idx].proxyPosition = newProxyPos;

                    soldierGrid.UpdateProxy( this.collisionProxies[ idx ], oldProxyPos, newProxyPos, proxyRadius, proxyInfo );
                }
            }
        }

        UE.Vector2 GetProxyPosition( int x, int y ) {
            // Centres the grid on the element, shifted forward by centerYOffset. Row 0 is furthest
            // forward, e.g. 3 rows 1.5 apart give offsets +1.5, 0, -1.5.
            float yOffset = this.centerYOffest - this.proxySeparationY * y + this.proxySeparationY*( this.numProxiesLong - 1 ) / 2f ;
            float xOffset = this.proxySeparationX * x - this.proxySeparationX*( this.numProxiesWide - 1)/ 2f;

            UE.Vector2 proxyPos = new UE.Vector2( xOffset, yOffset );
            // Negative facing matches the rotation used for the firing point, keeping the offsets
            // in world space.
            proxyPos = GameUtils.RotateAboutOrigin2DDegrees( proxyPos, -element.Facing );
            proxyPos += element.Position;

            return proxyPos;
        }

        UE.Vector2 GetCenterFrontPos() {
            // Front-row centre: with an odd width it is the middle proxy, and with an even width
            // it is the midpoint of the two middle ones.
            if (( numProxiesWide & 1 ) == 1 ) {
                return collisionProxies[ numProxiesWide/2 ].proxyPosition;
            }
            else {
                UE.Vector2 p1 = collisionProxies[numProxiesWide/2 - 1].proxyPosition;
                UE.Vector2 p2 = collisionProxies[numProxiesWide/2].proxyPosition;

                return ( p1 + p2 )*0.5f;
            }
        }

        /// <summary>
        /// Test the proxies that are "forward" in the direction of travel, and return the first item that
        /// is found colliding
        /// </summary>
        public CollidableItem GetFirstItemAheadOfMove( SoldierGridManager soldierGrid, UE.Vector2 pos2, float nf) {
            // Probes one unit ahead of front-row proxies toward pos2. pos2 equal to the position
            // normalises to zero, so every probe sits on its own proxy. nf is not used.
            UE.Vector2 vectorToDest = pos2 - element.Position;
            vectorToDest.Normalize();

            // Middle-first order means the returned item is the collision nearest the centre line.
            if (( numProxiesWide & 1 ) == 1 ) {
                ElementCollisionProxy proxy = collisionProxies[ numProxiesWide/2 ];
                UE.Vector2 projectedPos = proxy.proxyPosition + vectorToDest;

                CollidableItem item = soldierGrid.GetCollidingEnemyOrBlocker( proxy, projectedPos, 0.5f, testBlockers:true );

                if ( item != null ) {
                    return item;
                }
                
                // if there's an odd number of proxies, we test from the center outwards
                for ( int i = 1; i <= numProxiesWide/2; i++ ) {
                    proxy = collisionProxies[ numProxiesWide/2 + i ];
                    projectedPos = proxy.proxyPosition + vectorToDest;

                    item = soldierGrid.GetCollidingEnemyOrBlocker( proxy, projectedPos, 0.5f, testBlockers:true );

                    if ( item != null ) {
                        return item;
                    }

                    proxy = collisionProxies[ numProxiesWide/2 - i ];
                    projectedPos = proxy.proxyPosition + vectorToDest;

                    item = soldierGrid.GetCollidingEnemyOrBlocker( proxy, projectedPos, 0.5f, testBlockers:true );

                    if ( item != null ) {
                        return item;
                    }
                }
            }
            else {
                // if there are an even number of proxies, we test from the left/right of center outwards
                for ( int i = 0; i < numProxiesWide/2; i++ ) {
                    ElementCollisionProxy proxy = collisionProxies[ numProxiesWide/2 - 1 - i ];
                    UE.Vector2 projectedPos = proxy.proxyPosition + vectorToDest;

                    CollidableItem item = soldierGrid.GetCollidingEnemyOrBlocker( proxy, projectedPos, 0.5f, testBlockers:true );

                    if ( item != null ) {
                        return item;
                    }

                    proxy = collisionProxies[ numProxiesWide/2 + i ];
                    projectedPos = proxy.proxyPosition + vectorToDest;

                    item = soldierGrid.GetCollidingEnemyOrBlocker( proxy, projectedPos, 0.5f, testBlockers:true );

                    if ( item != null ) {
                        return item;
                    }
                }
            }

            // didn't collide with anything
            return null;
        }
    }
}
