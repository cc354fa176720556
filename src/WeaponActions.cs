using ForgeCore;
using Gear;

namespace ForgeAudio;

/// <summary>The weapon moments a mod may claim (AudioKit.ClaimWeaponAction).</summary>
[Flags]
public enum WeaponAction
{
	/// <summary>A reload that actually began.</summary>
	ReloadStart = 1,

	/// <summary>The weapon's reload has finished.</summary>
	ReloadDone = 2,

	/// <summary>The trigger pulled on a weapon with nothing to fire.</summary>
	DryFire = 4,
}

/// <summary>Receives the weapon moments a claim was made for.</summary>
public interface IWeaponActionHandler
{
	void Play(WeaponAction action);
}

/// <summary>The three weapon-action moments as one routed fact: hooks, the book, and the handler call.</summary>
internal static class WeaponActions
{
	internal static readonly ClaimBook<WeaponActionClaim> Book = new();

	/// <summary>
	/// Any bit outside this mask makes a claim invalid, so a value of 8 is refused just as 0 is.
	/// </summary>
	const WeaponAction AllKinds = WeaponAction.ReloadStart | WeaponAction.ReloadDone | WeaponAction.DryFire;

	internal static WeaponActionClaim? Claim(string? modId, Item? item, WeaponAction kinds, IWeaponActionHandler? handler,
		int priority)
	{
		// Checks run in order, and only the first problem found is reported.
		var problem = modId is null || !AudioKit.ValidIdentity(modId) ? "invalid mod ID"
			: item == null || item.WasCollected ? "no weapon"
			: kinds == 0 || (kinds & ~AllKinds) != 0 ? "invalid kinds " + (int)kinds
			: handler is null ? "no handler"
			: null;

		if (problem is not null)
		{
			AudioLog.Report(AudioError.InvalidOptions, (modId ?? "?") + ": weapon action claim refused (" + problem + ").");
			return null;
		}

		if (!AudioKit.OnMainThread)
		{
			AudioLog.Report(AudioError.WrongThread, modId + ": weapon actions must be claimed on the Unity main thread.");
			return null;
		}

		// Gun hooks are installed only once a valid claim exists on the main thread.
		Plugin.InstallHooks(HookGroup.Weapon);
		var claim = new WeaponActionClaim(modId!, item!, kinds, priority, handler!);
		// The claim is filed under the weapon's pointer with its kinds as a mask, and keeps its
		// entry to be found again later.
		claim.Entry = Book.Add(claim, new[] { item!.Pointer }, (int)kinds, priority);
		return claim;
	}

	// The game's gun hooks.
	internal static void Subscribe()
	{
		GameHooks.ReloadTriggered.Around(item => Book.Count != 0 && item.IsReloading, ReloadTriggered, null);
		// Reported only when the game's own reload completion actually ran.
		GameHooks.ReloadDone.After((item, ran) => { if (ran) Raise(item, WeaponAction.ReloadDone); });
		// Both fire modes report a dry pull as the same DryFire moment on the archetype's weapon.
		GameHooks.AutoDryFired.After((archetype, _) => Raise(archetype.m_weapon, WeaponAction.DryFire));
		GameHooks.SemiDryFired.After((archetype, _) => Raise(archetype.m_weapon, WeaponAction.DryFire));
	}

	// A reload began: the weapon was not reloading before the trigger and is now. The state before is read once,
	// so a blocked pull is never taken for one that started.
	static void ReloadTriggered(ItemEquippable item, bool wasReloading, bool ran)
	{
		if (ran && Book.Count != 0 && !wasReloading && item.IsReloading) Raise(item, WeaponAction.ReloadStart);
	}

	internal static void Clear() => Book.Clear();

	internal static void Raise(Item? item, WeaponAction action)
	{
		// An empty book keeps the lookup off every gun hook's path.
		if (Book.Count == 0 || item == null || item.WasCollected) return;
		// One action bit is looked up against each claim's kinds, so a claim for ReloadStart |
		// DryFire answers both.
		if (Book.Find(item.Pointer, (int)action) is not { } claim) return;

		try
		{
			claim.Handler.Play(action);
		}
		catch (Exception e)
		{
			// A handler faulting must not cost the weapon anything, and the report is once: a handler that
			// throws would otherwise repeat its message on every later moment.
			if (!claim.HandlerFailed)
			{
				AudioLog.Report(AudioError.CallbackFailed, claim.ModId + ": weapon action handler failed (" + e + ").");
			}

			// Set after the check, so only the first failure is reported; the handler is still
			// called on later moments.
			claim.HandlerFailed = true;
		}
	}
}
