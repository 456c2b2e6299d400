using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles {
/// <summary>
/// Allocates and frees projectiles.
/// </summary>
static class ProjectileManager {
    /// <summary>
    /// Projectiles are pooled to avoid allocating garbage each time a weapon fires. The pool grows
    /// in steps of 100 whenever it runs dry.
    /// </summary>
    private const int MinProjectilePoolSize = 1000;
    private const int ProjectilePoolIncrement = 100;

    /// <summary>All projectiles which are being used by battles right now.</summary>
    private static List<Projectile> activeProjectiles;

    /// <summary>Pool of projectile objects we can allocate from (i.e. not in active list).</summary>
    private static List<Projectile> freeProjectiles;

    /// <summary>Just a list used to save allocating a new collection every time we update something.</summary>
    private static List<Projectile> toFree;

    /// <summary>Set by Update() to prevent any new projectiles being allocated. Projectiles which are
    /// freed during an Update() are added to the toFree list to be freed when Update() finishes.</summary>
    private static bool projectileListLocked;
    
    /// <summary>
    /// This must always equal the active count plus the free count; DoConsistencyCheck relies on
    /// that.
    /// </summary>
    private static int totalProjectilesAllocated;
    
    /// <summary>Logged once when an error is found</summary>
    private static bool consistencyCheckHasFailded;
    
    /// <summary>Here be dragons. Try doing this in a Start() method if you're on Android and don't have the memory.</summary>
    static ProjectileManager() {
        activeProjectiles = new List<Projectile>(MinProjectilePoolSize * 2);
        freeProjectiles = new List<Projectile>(MinProjectilePoolSize * 2);
        toFree = new List<Projectile>();
        projectileListLocked = false;
        totalProjectilesAllocated = 0;
        consistencyCheckHasFailded = false;
        
        // Initializing the pool is pretty essential, we want to avoid allocation of new stuff
        // every time a warmachine fires.
        for (int i = 0; i < MinProjectilePoolSize; i++) {
            freeProjectiles.Add(new Projectile());
        }
        totalProjectilesAllocated = freeProjectiles.Count;
    }

    /// <summary>Redundant</summary>
    public static void ClearForNewGame() {
    }

    /// <summary>Allocate a new projectile to be fired. If it has a launch point, it will be added to the active list,
    /// otherwise not (it will need to be added later if a target is found).</summary>
    public static Projectile Allocate(Projectile.PositionAvatar positionCallback, ProjectileType pt, SoldierGridManager grid, ElementController firer) {
        // Avatars are created only when the firer has one, so battles with no graphics stay
        // without avatars.
        return Allocate(positionCallback, pt, grid, firer, firer.Avatar != null);
    }
        
    /// <summary>Allocate a new projectile to be fired. If it has a launch point, it will be added to the active list,
    /// otherwise not (it will need to be added later if a target is found).</summary>
    public static Projectile Allocate(Projectile.PositionAvatar positionCallback, ProjectileType pt, SoldierGridManager grid, ElementController firer, bool createAvatar) {
        DoConsistencyCheck(1);
        // The pool never refuses a request; it grows instead.
        if (freeProjectiles.Count == 0) {
            AddNewProjectileToPool();
        }
        // Taking from the end makes the removal O(1).
        int lastIndex = freeProjectiles.Count - 1;
        Projectile result = freeProjectiles[lastIndex];
        freeProjectiles.RemoveAt(lastIndex);
        // Also runs while LogicalUpdate is iterating; that loop walks by index over the count it
        // started with, so the new projectile is first updated on the next tick.
        activeProjectiles.Add(result);
        result.Initialize(positionCallback, pt, grid, firer);
        if (createAvatar) {
            result.CreateAvatar();
        }
        DoConsistencyCheck(2);
        return result;
    }

    /// <summary>Free all projectiles for a battle - useful if the attacker decides to exit halfway through the battle,
    /// or the defender is mop-killed. Not as big a deal as you might expect, projectiles are in the air for a short time.</summary>
    public static void FreeAllInBattle(SoldierGridManager grid) {
        DoConsistencyCheck(5);
        // Make a copy, in case Remove() is called over and over again during the foreach
        List<Projectile> copy = new List<Projectile>();
        foreach (Projectile it in activeProjectiles) {
            if (it.SoldierGrid == grid)
                copy.Add(it);
        }
        foreach (Projectile it in copy)
            Free(it);
        DoConsistencyCheck(6);
    }

    /// <summary>Free a dead projectile</summary>
    public static void Free(Projectile proj) {
        DoConsistencyCheck(3);
        // A null SoldierGrid marks a projectile as freed, so freeing it twice does nothing.
        if (proj.SoldierGrid == null) {
            // Already freed
            return;
        }
        
        // Deferred frees go into toFree; LogicalUpdate frees them after its loop. The same
        // projectile may appear twice in the list, and the guard above handles that.
        if (projectileListLocked) {
            // Can't free things while updating stuff, so record what needs freeing for later
            toFree.Add(proj);
            return;
        }
        
        if (proj.Avatar != null) {
            proj.Avatar.Free(proj.Ammo);
            proj.Avatar = null;
        }
        proj.SoldierGrid = null;
        activeProjectiles.Remove(proj);
        freeProjectiles.Add(proj);
        DoConsistencyCheck(4);
    }
    
    public static void LogicalUpdate(float deltaTime) {
        // The list is reused each tick to avoid allocation.
        toFree.Clear();
        projectileListLocked = true;
        int activeCount = activeProjectiles.Count;
        for (int i = 0; i < activeCount; i++) {
            Projectile proj = activeProjectiles[i];
            bool shouldBeFreed = proj.LogicalUpdate(deltaTime);
            if (shouldBeFreed)
                toFree.Add(proj);
        }
        projectileListLocked = false;
        // The lock is cleared first so these calls actually free the projectiles instead of adding
        // them to toFree again.
        foreach (Projectile proj in toFree) {
            Free(proj);
        }
    }

    public static void GraphicalUpdate(float deltaTime) {
        foreach (Projectile proj in activeProjectiles) {
            if (proj.Avatar != null)
                proj.GraphicalUpdate(deltaTime);
        }
    }

    /// <summary>Select best ammo given player's state and the ammo possibilities for a given unit type being fired at a target.
    /// Returns first item in ammo list if nothing is found.</summary>
    public static ProjectileType ChooseAmmo(Player player, UnitType.ProjectileInfo projInfo, GameUnit target) {
        // Naval targets take the ammo with the most fire damage, when the player has any.
        if (target != null && target.UnitType.IsNaval) {
            ProjectileType result = ChooseBestAmmoForFireDamage(player, projInfo);
            if (result != null)
                return result;
        }
        List<ProjectileType> list = projInfo.AmmoChoices;
        int count = list.Count;
        // List is assumed to be sorted in order of increasing unit sizes, such that larger
        // units perform better, so we start at the end of the list and use the biggest rock
        // for each technology available. Ballistae often have two similar projectiles unit type,
        // one for general use and one for eliminating enemy buildings faster, these are passed
        // as additional ProjectileDataHolders in the same ProjectileInfo. This function does not
        // do anything fancy to figure out which projectile is good to use against given enemy
        // building (you can limit an ammo type to fire only against specific buildings, or choose an
        // ammo type that can't damage certain buildings by setting the damage fields to zero in those buildings),
        // but it won't work well if both types of ammo are not in the same list.
        for (int i = count - 1; i >= 0; i--) {
            ProjectileType proj = list[i];
            if (proj.RequiredTechName != null) {
                Technology tech = Technology.GetItem(proj.RequiredTechName);
                if (tech == null || !player.TechManager.HasTechnology(tech))
                    continue;
            }
            // Skip ammo that does no damage to troops
            if (proj.HitDamage == 0 && proj.ExplosionDamage == 0)
                continue;
            return list[i];
        }
        // Throws when AmmoChoices is empty. The first item is returned even if it is locked by
        // technology.
        return list[0];
    }

    /// <summary>Select best ammo given player's state and the ammo possibilities for a given unit type being fired at a
    /// target building or wall with a specified hit point level.</summary>
    public static ProjectileType ChooseAmmo(Player player, UnitType.ProjectileInfo projInfo, int targetHP, bool targetBurnable) {
        List<ProjectileType> list = projInfo.AmmoChoices;
        int count = list.Count;
        ProjectileType theChoice = null;
        int choiceDamage = 0;
        for (int i = count - 1; i >= 0; i--) {
            ProjectileType proj = list[i];
            int outputDamage = 0;
            if (targetBurnable && proj.FireDamage > 0)
                outputDamage += proj.FireDamage;
            // Building damage counts only if this ammo can affect a target with this many hit
            // points.
            if (proj.MaxHPCanDamage >= targetHP) {
                outputDamage += proj.BuildingDamage;
            }
            // The strict comparison scans from the end, so ties keep the later list entry. The
            // damage check comes before the technology lookup, which skips that lookup for weaker
            // ammo.
            if (outputDamage <= choiceDamage)
                continue;
            if (proj.RequiredTechName != null) {
                Technology tech = Technology.GetItem(proj.RequiredTechName);
                if (tech == null || !player.TechManager.HasTechnology(tech))
                    continue;
            }
            theChoice = proj;
            choiceDamage = outputDamage;
        }
        return theChoice;
    }
    
    /// <summary>Find the last available projectile in the list that has any HitDamage or ExplosionDamage,
    /// assuming the list counts upwards. Returns the first item in the list if nothing is found.
    /// Fire damage is not counted (arrows are not more powerful against men than flaming arrows).</summary>
    internal static ProjectileType ChooseBestAmmoAgainstTroops(Player player, UnitType.ProjectileInfo projInfo) {
        List<ProjectileType> list = projInfo.AmmoChoices;
        int count = list.Count;
        for (int i = count - 1; i >= 0; i--) {
            ProjectileType proj = list[i];
            if (proj.RequiredTechName != null) {
                Technology tech = Technology.GetItem(proj.RequiredTechName);
                if (tech == null || !player.TechManager.HasTechnology(tech))
                    continue;
            }
            // Skip ammo that does no damage to troops
            if (proj.HitDamage == 0 && proj.ExplosionDamage == 0)
                continue;
            return list[i];
        }
        return list[0];
    }
    
    /// <summary>Find projectile with highest BuildingDamage, assuming the list counts upwards and
    /// you can have more than one projectile having the highest value (use the last one).
    /// Fire damage is not counted (arrows are not more powerful against buildings than flaming arrows).</summary>
    internal static ProjectileType ChooseBestAmmoAgainstBuildings(Player player, UnitType.ProjectileInfo projInfo) {
        List<ProjectileType> list = projInfo.AmmoChoices;
        int count = list.Count;
        int biggestSoFar = 0;
        ProjectileType result = null;
        for (int i = count - 1; i >= 0; i--) {
            ProjectileType proj = list[i];
            if (proj.RequiredTechName != null) {
                Technology tech = Technology.GetItem(proj.RequiredTechName);
                if (tech == null || !player.TechManager.HasTechnology(tech))
                    continue;
            }
            if (proj.BuildingDamage > biggestSoFar) {
                biggestSoFar = proj.BuildingDamage;
                result = proj;
            }
        }
        // Null when no unlocked ammo has positive BuildingDamage.
        return result;
    }
    
    /// <summary>Find projectile with highest FireDamage; a tie goes to the last projectile in the list.
    /// Returns null if no available projectile does fire damage.</summary>
    internal static ProjectileType ChooseBestAmmoForFireDamage(Player player, UnitType.ProjectileInfo projInfo) {
        List<ProjectileType> list = projInfo.AmmoChoices;
        int count = list.Count;
        int biggestSoFar = 0;
        ProjectileType result = null;
        for (int i = count - 1; i >= 0; i--) {
            ProjectileType proj = list[i];
            if (proj.RequiredTechName != null) {
                Technology tech = Technology.GetItem(proj.RequiredTechName);
                if (tech == null || !player.TechManager.HasTechnology(tech))
                    continue;
            }
            if (proj.FireDamage > biggestSoFar) {
                biggestSoFar = proj.FireDamage;
                result = proj;
            }
        }
        return result;
    }

    private static void AddNewProjectileToPool() {
        DoConsistencyCheck(7);
        for (int i = 0; i < ProjectilePoolIncrement; i++)
            freeProjectiles.Add(new Projectile());
        totalProjectilesAllocated += ProjectilePoolIncrement;
        DoConsistencyCheck(8);
    }

    private static void DoConsistencyCheck(int checkNumber) {
        if (consistencyCheckHasFailded)
            return;
        if (activeProjectiles.Count + freeProjectiles.Count != totalProjectilesAllocated) {
            consistencyCheckHasFailded = true;
            MyDebug.Error("Projectiles", "Consistency check failed. Check " + checkNumber);
        }
    }
    
}  // end class ProjectileManager
}  // end namespace
