using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;

using System.Linq;

//For trading, capabilities, facilities, taking territory from a faction etc. 
//these list all requirements that settlement/square should have. For capabilities,
//factions and settlements are gotten from player, squares taken by default. Building
//and population can only be gotten from Settlement itself.

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public class Requirements : List<Requirement>
	{
        public Requirements() : base()
        {
        }

        public Requirements(Requirements other) : base(other.Count)
        {
            foreach (Requirement req in other)
            {
                this.Add(req);
            }
        }


        //	Public Functions...
        //---------------------
        //Tests whether Request indicated by pos is met by player. This means that if there is a 
        //settlement at the square, it must be owned by the player. Support for more aspects will
        //possibly come later
        public bool Met(SPos pos, Player p)
        {
			return (Evaluate (pos, p) == RequirementError.None);
		}


        //Requirements for both a settlement and a square can be evaluated. 
        //This checks whether all conditions are met.
        public bool Met(SPos pos, Player p, Settlement set)
        {
			return (Evaluate (pos, p, set) == RequirementError.None);
		}


        //overload for convenience
        public bool Met(Player p, Settlement set)
        {
			return (Evaluate (set.Square, p, set) == RequirementError.None);
		}


        //Some requirements can be checked without knowledge of the location. This
        //function just returns whether they hold TRUE, otherwise false
        public bool Met(Player p)
        {
			return (Evaluate (p) == RequirementError.None);
		}


        //Checks whether all requirements but the ones of type excludedType are
        //satisfied. Square and settlement requirements, and those of the excluded
        //type, are skipped.
        public bool MetExcluding(Player p, System.Type excludedType)
        {
			
			// set pos to non-existing square. Has to be determined by other function 
            //in cases of facility requirement
			SPos pos = new SPos(-1, -1);
			
			foreach (Requirement req in this)
            {
				// Square and settlement requirements are skipped because pos is (-1, -1) here and
				// cannot identify a real square.
				if (req is RequirementInSquare || req is RequirementAtSettlement)
                {
					continue;
				}
                else if (req.GetType () == excludedType)
                {
					continue;
				}
                //only the two types of requirement that can contain other requirements
                else
                {
					RequirementError error;
					// Compound requirements are evaluated through their player-only overload, so
					// nested square or settlement parts are not checked at the placeholder square.
					if (req is RequireAll)
                    {
						error = (req as RequireAll).Evaluate(p);
					}
                    else if (req is RequirementAlternative)
                    {
						error = (req as RequirementAlternative).Evaluate(p);
					}
                    else
                    {
						error = req.Evaluate(pos, p);
					}

					if (error != RequirementError.None)
                    {
						return false;
					}
				}
			}
			
			return true;
		}


        //Checks whether all requirements except those of excludedType are met
        //at the square for the player
        public bool MetExcluding(Player p, SPos pos, System.Type excludedType)
        {
            foreach (Requirement req in this)
            {
				// IsInstanceOfType also excludes subclasses of excludedType. The one-type overload
				// without a square compares exact types only.
				if (excludedType.IsInstanceOfType(req))
                {
					continue;
				}
                else if (req is RequirementAtSettlement)
                {
                    RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
                    {
						return false;
					}
				}
                else if (req is RequirementInSquare)
                {
                    RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
                    {
						return false;
					}
				}
                //alternatives are ignored if they contain the exluded type
                else if (req is RequirementAlternative)
                {
					RequirementAlternative alt = req as RequirementAlternative;
					
					// An alternative is evaluated only if at least one of its options is not of
					// the excluded type. If every option is excluded, the whole alternative is
					// skipped.
					if (alt.ReqList.Exists
						(delegate(Requirement x)
					    {
							return !excludedType.IsInstanceOfType(x);
						})
					    )
                    {
						RequirementError error = req.Evaluate(pos, p);
						
						if (error != RequirementError.None)
                        {
							return false;
						}
					}
				}
                //normal evaluate for all other types, whether simple or compound
                else
                {
                    RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
                    {
						return false;
					}
				}
			}
			
			return true;
		}


        //Checks whether all requirements except those of the excluded types are
        //met. If excludeOnlyRequireTrue is set, only excluded requirements that
        //require true are skipped.
        public bool MetExcluding(Player p, SPos pos, List<System.Type> excludedTypes, bool excludeOnlyRequireTrue)
        {
			foreach (Requirement req in this)
            {
				// This compares exact runtime types, so subclasses of a listed type are not
				// excluded.
				if (excludedTypes.Contains(req.GetType()))
                {
					// With excludeOnlyRequireTrue set, inverted requirements of an excluded type
					// are still evaluated, because they forbid something rather than require it.
					if (excludeOnlyRequireTrue)
                    {
						if (req.RequireTrue)
							continue;
					}
                    else
                    {			
						continue;
					}
				}

                if (req is RequirementAtSettlement)
                {
					RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
                    {
						return false;
					}
				}
                else if (req is RequirementInSquare)
                {
					RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
                    {
						return false;
					}
				}
                else
                {
					RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
                    {
						return false;
					}
				}
			}
			
			return true;
		}


        //Checks all requirements and returns those which are currently unfulfilled. 
        //Especially useful for GUI
        public List<Requirement> FailedRequirements(SPos pos, Player p, Settlement set)
        {
            // Unlike Evaluate, this keeps going after a failure and collects every failed
            // requirement, in list order.
            List<Requirement> failed = new List<Requirement>(Count);
			
			foreach (Requirement req in this)
            {
				if (req is RequirementAtSettlement)
                {
					// A missing settlement and a foreign-owned settlement both mark the
					// requirement as failed. The distinction between them is made only by
					// Evaluate.
					if (set == null || set.Owner != p)
                    {
						if (set == null)
                        {
							failed.Add(req);
						}
                        else
                        {
							failed.Add(req);
						}
					}
                    else
                    {
                        RequirementError error = (req as RequirementAtSettlement).Evaluate(set);
						
						if (error != RequirementError.None)
                        {
							failed.Add(req);
						}
					}
				}
                else
                {
                    RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
                    {
						failed.Add(req);
					}
				}
			}
			
			return failed;
		}


        //Checks all requirements that don't depend on a square or settlement,
        //and returns those that failed.
        public List<Requirement> FailedRequirements(Player p)
        {
            List<Requirement> failed = new List<Requirement>(Count);
			
			SPos pos = new SPos(-1, -1);
			
			foreach (Requirement req in this)
            {
				if (req is RequirementInSquare || req is RequirementAtSettlement)
                {
					continue;
				}
                else
                {
					RequirementError error;
					
					if (req is RequireAll)
                    {
						error = (req as RequireAll).Evaluate(p);
					}
                    else if (req is RequirementAlternative)
                    {
						error = (req as RequirementAlternative).Evaluate(p);
					}
                    else
                    {
						error = req.Evaluate(pos, p);
					}
					
					if (error != RequirementError.None)
                    {
						failed.Add(req);
					}
				}
			}
			
			return failed;
		}


        //as long as there is no error for this check
        public bool MetExcludingTech(Player p)
        {
            // Only requirements whose exact type is RequireTechnology are ignored. Technologies
            // nested inside compound requirements are still evaluated.
            return MetExcluding(p, typeof(RequireTechnology));
        }

        //possibly with the item not fulfilled
        public bool MetExcludingTech(Player p, Technology item)
        {
            List<Requirement> failed;

            // Only requirements that don't need a square or settlement count here. The result is
            // true when nothing fails, or when the only failure is a positive requirement for
            // exactly this technology.
            failed = this.FailedRequirements(p);

            if (failed.Count == 0)
            {
                return true;
            }
            else if (failed.Count == 1)
            {
                if (failed[0] is RequireTechnology)
                {
                    RequireTechnology reqTech = failed[0] as RequireTechnology;

                    if (reqTech.Item == item && reqTech.RequireTrue)
                        return true;
                }
            }

            return false;
        }


        //The public Evaluate functions are only for desiderata only and do not
        //recognise tradeability of techs, or capabilities, only techs that have
        //already been learnt (or are free). They thus check if the item is valid
        //at the position and player (or at the settlement).
        public RequirementError Evaluate(SPos pos, Player p)
        {
			//cache settlement
			Settlement set = null;
			
			foreach (Requirement req in this)
            {
				if (req is RequirementAtSettlement)
                {
					//in lowest of cases, we should only have to construct settlements in
                    //checks for buildingTypes
					if (set == null)
						set = Settlement.GetSettlementAt(pos);
					
					// The settlement looked up once is reused for every later settlement
					// requirement, so the lookup happens at most once per call while it finds a
					// settlement.
					if (set == null || set.Owner != p)
                    {
						if (set == null)
                        {
							return RequirementError.NoSettlement;
						}
                        else
                        {
							return RequirementError.NotSettlementOwner;
						}
					}
					
					RequirementError error = (req as RequirementAtSettlement).Evaluate(set);
					
					if (error != RequirementError.None)
						return error;
				}
                else
                {
                    RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
						return error;
				}
			}
			
			return RequirementError.None;
		}


        //Overload without square params to evaluate non-square requirements.
        public RequirementError Evaluate(Player p)
        {
			SPos pos = new SPos(-1, -1);
			
			foreach (Requirement req in this)
            {
				if (req is RequirementInSquare || req is RequirementAtSettlement)
                {
					continue;
				}
                else
                {
					RequirementError error;
					
					if (req is RequireAll)
                    {
						error = (req as RequireAll).Evaluate(p);
					}
                    else if (req is RequirementAlternative)
                    {
						error = (req as RequirementAlternative).Evaluate(p);
					}
                    else
                    {
						error = req.Evaluate(pos, p);
					}
					
					if (error != RequirementError.None)
                    {
						return error;
					}
				}
			}
			
			return RequirementError.None;
		}


        //Evaluation with a known settlement, which must be owned by the player
        //for settlement requirements. The first error found is returned.
        public RequirementError Evaluate(SPos pos, Player p, Settlement set)
        {
			foreach (Requirement req in this)
            {
				if (req is RequirementAtSettlement)
                {		
					if (set == null || set.Owner != p)
                    {
						if (set == null)
							return RequirementError.NoSettlement;
						else
							return RequirementError.NotSettlementOwner;
					}
					
					RequirementError error = (req as RequirementAtSettlement).Evaluate(set);
					
					if (error != RequirementError.None)
						return error;
				}
                else
                {
                    RequirementError error = req.Evaluate(pos, p);
					
					if (error != RequirementError.None)
						return error;
				}
			}
			
			return RequirementError.None;
		}


		//Find a requirement of a certain type in the list
		public T FirstType<T> () where T : Requirement
		{
			foreach (Requirement req in this)
            {
				// The type must match exactly, so subclasses of T are not returned. Null is
				// returned when nothing matches.
				if (req.GetType() == typeof(T))
					return req as T;
			}
			
			return null;
		}


        internal void ReadXMLElement(IXMLNode xr)
        {
            foreach (IXMLNode child in xr.Children)
            {
                // Text and comment nodes between requirement elements are skipped.
                if (child.type != XMLNodeType.Element)
                {
                    continue;
                }

                Requirement req = Requirement.CreateFromXmlElement(child);
                if (req != null)
                    this.Add(req);
            }
        }


        //	Stat Functions
        //--------------------------
        //find all simple requirements within a list of requirements
        public static IEnumerable<Requirement> AllSimpleRequirements(List<Requirement> reqList)
        {
            foreach (Requirement r in reqList)
            {
                // Exact type checks are used, so subclasses of the compound types are yielded as
                // they are, not expanded. Nesting is flattened recursively without regard to
                // whether the compound is an all or an either.
                if (r.GetType() == typeof(RequireAll))
                {
                    RequireAll ra = r as RequireAll;
                    foreach (Requirement rr in AllSimpleRequirements(ra.ReqList))
                    {
                        yield return rr;
                    }
                }
                else if (r.GetType() == typeof(RequirementAlternative))
                {
                    RequirementAlternative ra = r as RequirementAlternative;
                    foreach (Requirement rr in AllSimpleRequirements(ra.ReqList))
                    {
                        yield return rr;
                    }
                }
                else
                {
                    yield return r;
                }
            }
        }


        //identify a requirement that, if not met, means that some settlements or square
        //cannot ever meet the requirement
        public bool RequiresOnlyTech(Technology tech)
        {
            foreach (Requirement r in this)
            {
                // Only the first technology requirement in the list is examined. The result is
                // decided by whether that one positively requires tech.
                if (r is RequireTechnology)
                {
                    RequireTechnology reqTech = r as RequireTechnology;
                    
                    if (reqTech.Item == tech && reqTech.RequireTrue)
                        return true;
                    else
                        return false;
                }
            }

            return false;
        }


        public bool RequiresTech(Technology tech)
        {
            foreach (Requirement r in this)
            {
                if (r is RequireTechnology)
                {
                    RequireTechnology reqTech = r as RequireTechnology;

                    // Inverted technology requirements never count, and neither do technologies
                    // nested inside compound requirements.
                    if (reqTech.Item == tech && reqTech.RequireTrue)
                        return true;
                }
            }

            return false;
        }


        //Change
        //---------------------
        public bool Change(Requirements newRequirements)
        {
            bool allExisted = true;

            foreach (Requirement rq in newRequirements)
            {
                // Matches is false in the base class, so only subclasses that override it can be
                // replaced. The first match in list order is the one replaced.
                int index = this.FindIndex(x => x.Matches(rq));

                if (index != -1)
                {
                    // Inserting at index pushes the old entry to index + 1, and removing that
                    // keeps the new requirement at the same position as the one it replaces.
                    this.Insert(index, rq);
                    this.RemoveAt(index + 1);
                }
                else
                {
                    if (rq is RequireBuilding)
                    {
                        RequireBuilding rqBuilding = rq as RequireBuilding;
                        MyDebug.Error("Resources", "No matching replace for Building Requirement "
                            + rqBuilding.Name);
                    }
                    else
                    {
                        MyDebug.Error("Resources","No matching requirement found to change " + rq);
                    }

                    allExisted = false;
                }
            }

            return allExisted;
        }


        //Drop
        //---------------------
        public bool Drop(Requirements toDrop)
        {
            bool allExisted = true;

            foreach (Requirement rq in toDrop)
            {
                // Find returns the first match, so when several requirements match one drop entry,
                // each drop entry removes only one of them.
                Requirement m = this.Find(x => x.Matches(rq));

                if (m != null)
                {  
                    this.Remove(m);
                }
                else
                {
                    MyDebug.Error("Resources",
                        "Error dropping requirement. Either unsupported type, or no match found " + rq);
                    allExisted = false;
                }
            }

            return allExisted;
        }
    }



	//non generic requirements list
	public abstract class Requirement
	{
        private bool _requireTrue;

        public abstract RequirementError Evaluate(SPos pos, Player p);


        public Requirement()
        {
            this._requireTrue = true;
        }

        //	Constructors..
        //--------------
        public Requirement(bool requireTrue)
        {
            this._requireTrue = requireTrue;
        }


		//static methods
        private static List<Requirement> allRequirementsList = new List<Requirement>();


        //Accessors
        //---------

        //whether a requirement is expected to hold TRUE, or whether its condition is inverted
        public bool RequireTrue
        {
            get { return _requireTrue; }
            protected set { _requireTrue = value; }
        }


        //	XML File Loading
        //--------------------------
        //This loads remaining references to other XML objects after other objects
        //have been read from file. The returned boolean indicates whether something
        //did not load correctly.
        public virtual bool OnAllDataLoaded()
        {
            return true;
        }


        //only needs to be overridden by RequireBuilding types
        public virtual bool Matches(Requirement rq)
        {
            return false;
        }


        //	Static Functions
        //--------------------------
        public static Requirement CreateFromXmlElement(IXMLNode xr)
        {
            Requirement requirement = null;

            string s = xr.value;

            if (s == "Building")
            {
                requirement = new RequireBuilding(xr);
            }
			else if (s == "RequireAll")
            {
                requirement = new RequireAll(xr);
            }
			else if (s == "RequireEither")
            {
				requirement = new RequirementAlternative(xr);
			}
			else if (s == "Never")
            {
				requirement = new RequirementNever(xr);
			}
			else if (s == "PlayerCapability")
            {
                requirement = new RequireCapability(xr);
            }
			else if (s == "Terrain")
            {
                requirement = new RequireTerrain(xr);
            }
			else if (s == "TerrainAttribute")
            {
                requirement = new RequireTerrainAttribute(xr);
            }
			else if (s == "Population")
            {
                requirement = new RequirePopulation(xr);
            }
			else if (s == "Tech")
            {
                requirement = new RequireTechnology(xr);
            }
			else if (s == "MapResource")
            {
                requirement = new RequireMapResource(xr);
            }
			else if (s == "HeightmapPlacementDot")
            {
                requirement = new RequireHeightmapPlacementDot(xr);
            }
            else if (s == "TradeItem")
            {
                requirement = new RequireTradeItem(xr);
            }
			else if (s == "OnwardTradePossible")
            {
                requirement = new RequireOnwardTradePossible (xr);
			}
			else if (s == "Edict")
            {
                requirement = new RequireEdict(xr);
            }
			else if (s == "Era")
            {
                requirement = new RequireEra(xr);
            }
			else if (s == "NumTechs")
            {
                requirement = new RequireNumTechs(xr);
            }
            else if (s == "FactionTag")
            {
                requirement = new RequireFactionTag(xr);
            }

            if (requirement == null)
            {
                // An unknown element value yields null after reporting. ReadXMLElement skips
                // that null.
                XmlErrorHelper.UnexpectedElement(xr, "Requirements");
            }
            else
            {
                // Every parsed requirement is registered here, including nested ones, so
                // FindDataReferences can resolve names later. The list is static and only ever
                // grows.
                Requirement.allRequirementsList.Add(requirement);
            }

            return requirement;
		}


        public static void FindDataReferences() 
        { 
			foreach (Requirement e in Requirement.allRequirementsList)
            {
				e.OnAllDataLoaded();
			}
		}
    }


    //	Requirements on Squares
    //=======================
    public abstract class RequirementInSquare : Requirement
    {
        public RequirementInSquare(bool requireTrue)
            : base(requireTrue)
        { }
    }


    //	Requirements on Settlements
    //===========================

    public abstract class RequirementAtSettlement : Requirement
    {
        public abstract RequirementError Evaluate(Settlement st);

        public RequirementAtSettlement(bool requireTrue)
            : base(requireTrue)
        { }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            // Without a settlement the result is NoSettlement, and a settlement owned by another
            // player gives NotSettlementOwner. In both cases Evaluate(Settlement) is never
            // reached, whatever RequireTrue says.
            Settlement set = Settlement.GetSettlementAt(pos);

            if (set == null)
            {
                return RequirementError.NoSettlement;
            }
            if (set.Owner != p)
            {
                return RequirementError.NotSettlementOwner;
            }

            return Evaluate(set);
        }
    }


    //	A settlement built on the square, or maybe more than one plot (such as
    //	starting settlements etc.) Owner functions using this (like territorial rights
    //	etc.) probably need to use a seperate Requirement list, to only require
    //	actual settlements, and only once...
    public class RequireSettlement : RequirementInSquare
    {
        public RequireSettlement(bool requireTrue)
            : base(requireTrue)
        { }


        public override RequirementError Evaluate(SPos pos, Player p)
        {
            Settlement setAtPos = Settlement.GetSettlementAt(pos);

            //false if settlement is not present:
            if (RequireTrue == false)
            {
                if (setAtPos != null)
                {
                    return RequirementError.SettlementExists;
                }
            }
            //no settlement counts as false
            else if (setAtPos == null)
            {
                return RequirementError.NoSettlement;
            }

            return RequirementError.None;
        }

        public override bool Matches(Requirement rq)
        {
            return rq is RequireSettlement;
        }
    }


    //	A settlement must exist at the square. It must be owned by the checked
    //	player, or, if RequireTrue is false, must not be owned by that player.
    public class RequireControlledSettlement : RequirementInSquare
    {
        public RequireControlledSettlement(bool requireTrue)
            : base(requireTrue)
        { }


        public override RequirementError Evaluate(SPos pos, Player check)
        {
            Settlement set = Settlement.GetSettlementAt(pos);

            // A missing settlement fails in both modes, so the inverted form still needs some
            // settlement to be present.
            if (set == null)
            {
                return RequirementError.NoSettlement;
            }

            //reverse result of check if RequireTrue is false
            if (RequireTrue == false)
            {
                if (set.Owner == check)
                {
                    return RequirementError.OwnSettlement;
                }
            }
            //must be a settlement of the player
            else if (set.Owner != check)
            {
                return RequirementError.NotSettlementOwner;
            }

            return RequirementError.None;
        }

        public override bool Matches(Requirement rq)
        {
            return rq is RequireControlledSettlement;
        }
    }


    //	Buildings that exist/don't exist in any settlement
    public class RequireBuilding : RequirementAtSettlement
    {
        public RequireBuilding(string name, int num, bool requireTrue)
            : base(requireTrue)
        {
            this.Name = name;
            this.NumRequired = num;
            this.UpgradeLevel = -1;
            MyDebug.Assert(NumRequired >= 1, "Requirements", 
			               "At least 1 must be required in RequireFacility");
        }


        public RequireBuilding(IXMLNode xr)
            : base(true)	//default param RequireTrue
        {
            // Missing attributes default to one building, no level constraint and upgrades
            // counting.
            this.NumRequired = 1;
            this.UpgradeLevel = -1;

            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID":
                        this.Name = a.value;
                        break;

                    case "Condition":
                        this.RequireTrue = bool.Parse(a.value);
                        break;

                    case "Number":
                        this.NumRequired = int.Parse(a.value);
                        break;

                    case "Exact":
                        this.ExactType = bool.Parse(a.value);
                        break;

                    case "UpgradeLevel":
                        this.UpgradeLevel = int.Parse(a.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Requirement Building");
                        break;
                }
            }
        } //end of constructor


        public string Name { get; protected set; }
        public int NumRequired { get; protected set; }
        public BuildingType FacType { get; protected set; }
        public bool ExactType { get; protected set; }
        public int UpgradeLevel { get; protected set; }


        //	If exactType is true, only buildings of exactly FacType are counted,
        //	otherwise buildings that upgrade FacType count as well.
        public override RequirementError Evaluate(Settlement st)
        {
            int numFound = 0;

            //if ExactType, ignore upgradability relationship
            if (ExactType)
            {
                foreach (Facility fac in st.Facilities)
                {
                    if (fac.Type == this.FacType)
                    {
                        numFound++;

                        // Counting stops once NumRequired is reached, since more buildings cannot
                        // change the result.
                        if (numFound >= this.NumRequired)
                            break;
                    }
                }
            }
            else
            {
                foreach (Facility fac in st.Facilities)
                {
                    // A building also counts when its type is an upgrade of FacType, so
                    // higher-level buildings satisfy a requirement for a lower level.
                    if ((fac.Type == this.FacType) ||
                        (fac.Type.IsUpgradeTo(this.FacType)))
                    {
                        numFound++;

                        if (numFound >= this.NumRequired)
                            break;
                    }
                }
            }


            //is the requirement fulfilled?
            if (numFound >= this.NumRequired)
            {
                if (this.RequireTrue)
                    return RequirementError.None;
                else
                    return RequirementError.TooManyFacilities;
            }
            else
            {
                //returns true if not found, but requirement is false
                if (this.RequireTrue == false)
                    return RequirementError.None;
            }

            return RequirementError.NotEnoughFacilities;
        }


        //this checks, whether a certain building type type meets the requirement, with this requirement
        //having been set as true or false, regardless of whether it would be currently.
        public bool WouldMatch(BuildingType bt)
        {
            //for exact type, return true if the building type is the exact same as the
            //requirement, otherwise return an inversion of requireTrue
            if (ExactType)
            {
                if (bt == this.FacType)
                    return (RequireTrue == true);
                else
                    return (RequireTrue == false);

            }
            //else same, but with upgradable types counting as equal, including upgabable types
            else
            {
                if ((bt == this.FacType) || (bt.IsUpgradeTo(FacType)))
                    return (RequireTrue == true);
                else
                    return (RequireTrue == false);
            }
        }


        //called when all data has been loaded, to convert strings to actual objects,
        //that we then use in evaluations:
        public override bool OnAllDataLoaded()
        {
            // FacType stays null until this runs, and Evaluate and WouldMatch compare against it.
            // FindDataReferences must therefore be called after all building types are loaded and
            // before any evaluation.
            this.FacType = BuildingType.IDToType(Name);
            if (FacType == null)
            {
                MyDebug.Error("XML", "Requirement: Unknown building type " + Name);
            }
            else
            {
                // An UpgradeLevel of -1 means no level was given. Otherwise, if the named type has
                // a different level, it is replaced by the first type at that level that upgrades
                // it, taken in dictionary order.
                if ((this.UpgradeLevel != -1) &&
                    (FacType.BuildingLevel != UpgradeLevel))
                {
                    bool foundBuilding = false;

                    foreach (BuildingType bt in BuildingType.Types.Values)
                    {
                        if (bt.BuildingLevel == UpgradeLevel &&
                            bt.IsUpgradeTo(this.FacType))
                        {
                            this.FacType = bt;
                            foundBuilding = true;
                            break;
                        }
                    }

                    if (foundBuilding == false)
                    {
                        MyDebug.Error("XML", 
						    "Requirement: No building of level "+ Name + " lvl " + UpgradeLevel);
                    }
                }
            }

            return base.OnAllDataLoaded();
        }


        public override bool Matches(Requirement rq)
        {
            RequireBuilding rqb = rq as RequireBuilding;
            // Building requirements match by building name alone, so Change replaces the first
            // requirement for the same building whatever its number or condition.
            return (rqb != null && rqb.Name == this.Name);
        }
    }
	
	
	//	Population of a certain size is required. RequireTrue decides whether
	//	this number counts as minimum or maximum.
	public class RequirePopulation : RequirementAtSettlement
	{
		public RequirePopulation (int num, bool requireTrue) : base (requireTrue)
		{
			NumRequired = num;
		}
		
		
		public RequirePopulation (IXMLNode xr) : base (true)	//default param RequireTrue
		{
			this.NumRequired = 1;
			
			foreach (XMLAttribute a in xr.Attributes)
            {
				switch (a.name)
                {
					case "Condition":
						this.RequireTrue = bool.Parse (a.value);
						break;

					case "Num":
						this.NumRequired = int.Parse (a.value);
						break;
						
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "Requirement Population");
						break;
				}
			}
		}
		
		
		public int NumRequired { get; protected set; }
		
		
		public override RequirementError Evaluate (Settlement st)
		{
			// When positive, NumRequired is a minimum. When inverted, it is a maximum. Both bounds
			// are inclusive: a population of exactly NumRequired passes either way.
			if (RequireTrue)
            {
				if (st.PopManager.TotalPopulation < NumRequired)
					return RequirementError.PopulationWrong;
			}
            else
            {
				if (st.PopManager.TotalPopulation > NumRequired)
					return RequirementError.PopulationWrong;
			}

			return RequirementError.None;
		}
		
		
		public override bool Matches (Requirement rq)
		{
			// Any population requirement matches any other, whatever its number.
			return rq is RequirePopulation;
		}
	}


    //requires that a certain trade item is available as a trade destination at the settlement
    public class RequireTradeItem : RequirementAtSettlement
    {
        public RequireTradeItem(IXMLNode xr)
            : base(true)	//default param RequireTrue
        {
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "Type":
                        this.itemName = a.value;
                        break;

                    case "Condition":
                        this.RequireTrue = bool.Parse(a.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Requirement Map Resource");
                        break;
                }
            }
        }

        private string itemName;
        private TradeItem tradeItem;

        public override RequirementError Evaluate(Settlement set)
        {
            // tradeItem stays null if the ID was unknown at load time. In that case this checks
            // for null in the available items.
            bool avail = set.TradeManager.ItemsAvailable.Contains(tradeItem);
            if (avail == RequireTrue)
            {
                return RequirementError.None;
            }
            return RequirementError.TradeItem;
        }


        //called after all data loading has taken place to retrieve TradeItem object
        public override bool OnAllDataLoaded()
        {
            tradeItem = TradeItem.GetFromID(itemName);

            if (tradeItem == null)
            {
                MyDebug.Error("XML", "Requirement: Unknown trade item " + itemName);
            }

            return base.OnAllDataLoaded();
        }


        public override bool Matches(Requirement rq)
        {
            RequireTradeItem rqtr = rq as RequireTradeItem;
            return (rqtr != null && rqtr.itemName == this.itemName);
        }
    }


    //	Requires the option to pass on traded goods to another player. Requireds
    //	a settlement where true passes.
    public class RequireOnwardTradePossible : RequirementAtSettlement
    {
        public RequireOnwardTradePossible(bool requireTrue) 
			: base (requireTrue)
		{
        }


        public RequireOnwardTradePossible(IXMLNode xr) 
			: base (true)	//default param RequireTrue
        {
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "Condition":
                        this.RequireTrue = bool.Parse(a.value);
                        break;
                        
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "Requirement Onward Trade Possible");
                        break;
                }
            }
        }


        public override RequirementError Evaluate(Settlement set)
        {
            bool actual = set.TradeManager.OnwardTradeWouldBePossibleWithCapability();

            // The result must equal RequireTrue, so the inverted form fails exactly when onward
            // trade would be possible.
            if (RequireTrue != actual)
            {
                return RequirementError.OnwardTrade;
            }

            return RequirementError.None;
        }


        public override bool Matches(Requirement rq)
        {
            return rq is RequireOnwardTradePossible;
        }
    }

}
