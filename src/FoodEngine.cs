/*
 * Decides when to re-eat foods, reaching the game only through IFoodApi: each food seen active
 * becomes a Meal matched by FoodKind, Observe refreshes meals from the active foods, and Tick
 * picks due meals and asks ConsumeSame for the same kind. A tick ends after an attempt that is not
 * an unconfirmed Missing, and the next attempt waits a second; an Eaten attempt stays pending
 * until the effect time rises or five seconds pass. The Before/After hooks keep meals in step with
 * food updates and manual eating, and Ready wipes all state on a player change, when disabled,
 * dead or purging.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.AutoFood
{
    internal sealed class FoodKind
    {
        internal string Prefab;
        internal string SharedName;
        /// <summary>
        /// The prefab name wins when present: Prefab X gives "p:X", while an empty prefab with
        /// shared name Y gives "n:Y".
        /// </summary>
        internal string Key { get { return string.IsNullOrEmpty(Prefab) ? "n:" + SharedName : "p:" + Prefab; } }
        /// <summary>
        /// Prefab names decide only when both sides have one; otherwise shared names must be equal
        /// and non-empty. So {Prefab A, name N} matches {no prefab, name N} although their Keys
        /// differ, which is why meals are looked up with Matches and not by Key.
        /// </summary>
        internal bool Matches(FoodKind other)
        {
            if (other == null) return false;
            if (!string.IsNullOrEmpty(Prefab) && !string.IsNullOrEmpty(other.Prefab))
                return string.Equals(Prefab, other.Prefab, StringComparison.Ordinal);
            return !string.IsNullOrEmpty(SharedName) && string.Equals(SharedName, other.SharedName, StringComparison.Ordinal);
        }
    }

    internal sealed class FoodState
    {
        /// <summary>
        /// The game's food entry; its reference is compared to spot a new copy of the same food.
        /// </summary>
        internal object Token;
        internal FoodKind Kind;
        internal float Duration;
    }

    internal enum ConsumeResult { Eaten, Missing, Blocked }

    /// <summary>
    /// What the engine needs of the game; FoodApi reaches it by reflection.
    /// </summary>
    internal interface IFoodApi
    {
        object LocalPlayer { get; }
        bool IsAlive(object player);
        float Remaining(object token);
        bool IsPurging(object player);
        List<FoodState> Foods(object player);
        ConsumeResult ConsumeSame(object player, FoodKind kind);
    }

    // Chaque Meal possède ses propres identifiants/duration/essais.
    internal sealed class FoodEngine
    {
        private readonly IFoodApi _api;
        private readonly Func<double> _clock;
        private readonly Func<double> _lead;
        private readonly Func<bool> _enabled;
        private readonly Func<double> _retry;
        /// <summary>
        /// Local player the current state belongs to; a different player triggers Reset in Ready.
        /// </summary>
        private object _owner;
        private Confirmation _confirmation;
        private double _nextAction;
        private long _order;
        /// <summary>
        /// True only while Tick is inside ConsumeSame, so the engine's own eating is neither
        /// treated as manual eating nor as a food cancelled early.
        /// </summary>
        private bool _automatic;
        private readonly Dictionary<string, Meal> _meals = new Dictionary<string, Meal>(StringComparer.Ordinal);
        private List<FoodState> _lastActive = new List<FoodState>();
        /// <summary>
        /// Largest number of foods seen active at once, never below 3; it limits free-slot checks
        /// and the number of kept meals.
        /// </summary>
        private int _capacity = 3;

        internal FoodEngine(IFoodApi api, Func<double> clock, Func<double> secondsBeforeExpiry,
            Func<bool> enabled, Func<double> retry = null)
        {
            _api = api;
            _clock = clock;
            _lead = secondsBeforeExpiry;
            _enabled = enabled;
            _retry = retry ?? (() => 1d);
        }

        /// <summary>
        /// False when disabled, when there is no local player, or when it is dead or purging;
        /// otherwise true only if player is the current local player.
        /// </summary>
        private bool Ready(object player)
        {
            object current = _api.LocalPlayer;
            if (current != _owner)
            {
                Reset();
                _owner = current;
            }
            if (!_enabled() || current == null || !_api.IsAlive(current) || _api.IsPurging(current))
            {
                // Owner is set again after Reset, so the next call sees no owner change and does
                // not reset a second time.
                Reset();
                _owner = current;
                return false;
            }
            return player == current;
        }

        private List<FoodState> Active(object player)
        {
            return _api.Foods(player).Where(food => _api.Remaining(food.Token) > 0f).ToList();
        }

        private FoodState Find(List<FoodState> foods, FoodKind kind)
        {
            return foods.FirstOrDefault(food => kind.Matches(food.Kind));
        }

        private Meal FindMeal(FoodKind kind)
        {
            return _meals.Values.FirstOrDefault(meal => kind.Matches(meal.Kind));
        }

        private List<FoodState> Observe(object player)
        {
            List<FoodState> active = Active(player);
            // A food that left the active list while its last token still reports time left was
            // removed by something other than expiry; its meal is dropped unless the engine itself
            // is eating or the meal has a pending confirmation.
            foreach (FoodState before in _lastActive)
            {
                if (Find(active, before.Kind) != null || _api.Remaining(before.Token) <= 0f) continue;
                Meal vanished = FindMeal(before.Kind);
                if (vanished != null && !_automatic &&
                    (_confirmation == null || !ReferenceEquals(_confirmation.Meal, vanished)))
                    _meals.Remove(vanished.Id);  // annulation propre avant expiration
            }
            // Capacity only grows until Reset: after 4 foods are seen active at once, it stays 4.
            _capacity = Math.Max(_capacity, active.Count);

            foreach (FoodState food in active)
            {
                float remaining = _api.Remaining(food.Token);
                Meal meal = FindMeal(food.Kind);
                // An unknown kind gets a new meal due at once; for a known one, a new token or a
                // rise of more than 0.01 in remaining time since the last look means the food was
                // eaten again, so the out-of-stock mark and retry delay are cleared.
                if (meal == null)
                {
                    meal = new Meal { Id = food.Kind.Key, Kind = food.Kind, Order = _order++, NextTry = 0d };
                    _meals[meal.Id] = meal;
                }
                else if (meal.LastToken != food.Token || remaining > meal.LastTime + 0.01f)
                {
                    // Le jeu a réellement expiré/consommé cette copie : l'aliment
                    // est de nouveau vu avec le temps complet de l'identifiant.
                    meal.OutOfStock = false;
                    meal.NextTry = 0d;
                }
                meal.Kind = food.Kind;
                meal.Duration = food.Duration;
                meal.LastToken = food.Token;
                meal.LastTime = remaining;
            }

            // With capacity 3 and 5 meals, 2 inactive meals go, out-of-stock ones first and then
            // the lowest Order; active meals are never evicted, so the count can stay above
            // capacity.
            int remove = _meals.Count - _capacity;
            if (remove > 0)
            {
                // Seuls les repas inactifs sont retirés : d'abord ceux vus en rupture,
                // puis les plus anciens.
                foreach (Meal stale in _meals.Values.Where(meal => Find(active, meal.Kind) == null)
                    .OrderBy(meal => !meal.OutOfStock ? 1 : 0).ThenBy(meal => meal.Order).Take(remove).ToArray())
                    _meals.Remove(stale.Id);
            }
            _lastActive = active;
            return active;
        }

        private bool NeedsRenewal(Meal meal, List<FoodState> active)
        {
            FoodState food = Find(active, meal.Kind);
            if (food == null) return true;
            // The lead is capped at half the food's duration: a lead of 30 with duration 40 gives
            // 20, so renewal starts once 20 or less remains; an absent food is always due.
            double lead = Math.Max(0d, _lead());
            if (meal.Duration > 0f && !float.IsInfinity(meal.Duration))
                lead = Math.Min(lead, meal.Duration * 0.5); // jamais chaque trame
            return _api.Remaining(food.Token) <= lead;
        }

        private bool Confirmed(Meal meal, float before, List<FoodState> active)
        {
            FoodState food = Find(active, meal.Kind);
            // Needs the same kind active with more than 0.01 above the time recorded before
            // eating; a food that is gone is never confirmed.
            return food != null && _api.Remaining(food.Token) > Math.Max(0f, before) + 0.01f;
        }

        internal FoodState[] BeforeFoodUpdate(object player, float dt, bool forced)
        {
            // A null result tells AfterFoodUpdate to do nothing; calls with forced set or a
            // non-positive dt are ignored.
            if (forced || dt <= 0f || !Ready(player)) return null;
            return Observe(player).ToArray();
        }

        internal void AfterFoodUpdate(object player, FoodState[] before)
        {
            if (before != null && Ready(player)) Observe(player);
        }

        // Ne pas remplacer un Use/CallRPC manuel par un autre objet. Lors du clic,
        // seuls les Meal existants sont retirés s'ils ont bien disparu.
        internal FoodState[] BeforeManualConsumption(object player)
        {
            // Returns null while the engine is eating itself, so its own consumption never takes
            // the manual path.
            return !_automatic && Ready(player) ? Observe(player).ToArray() : null;
        }

        internal void AfterManualConsumption(object player, FoodState[] before, bool success)
        {
            if (before == null || !success || !Ready(player)) return;
            // After a successful manual eat, meals whose food was active before but is now gone
            // are taken as replaced and dropped, then Observe adds the new food.
            List<FoodState> active = Active(player);
            foreach (FoodState old in before)
                if (Find(active, old.Kind) == null)
                {
                    Meal replaced = FindMeal(old.Kind);
                    if (replaced != null) _meals.Remove(replaced.Id);
                }
            Observe(player);
        }

        internal void Tick()
        {
            object player = _api.LocalPlayer;
            if (!Ready(player)) return;
            double now = _clock();
            List<FoodState> active = Observe(player);
            // A pending attempt blocks all eating until it is confirmed, its meal has been
            // removed, or the five-second deadline passes.
            if (_confirmation != null)
            {
                Confirmation pending = _confirmation;
                if (!_meals.ContainsKey(pending.Meal.Id) || Confirmed(pending.Meal, pending.BeforeRemaining, active))
                {
                    pending.Meal.NextTry = 0d;
                    _confirmation = null;
                }
                else if (now >= pending.Deadline)
                {
                    // Sans confirmation après 5 s, le repas peut être réessayé aussitôt.
                    pending.Meal.NextTry = now;
                    _confirmation = null;
                }
                else return;
            }
            if (now < _nextAction) return;

            // Due meals run earliest NextTry first, then absent foods (ranked -1) before those
            // with the least remaining time, then by oldest Order.
            Meal[] due = _meals.Values
                .Where(meal => meal.NextTry <= now && NeedsRenewal(meal, active))
                .OrderBy(meal => meal.NextTry).ThenBy(meal => Find(active, meal.Kind) == null ? -1f : _api.Remaining(Find(active, meal.Kind).Token))
                .ThenBy(meal => meal.Order).ToArray();
            foreach (Meal meal in due)
            {
                // Each pass works on a fresh observation, and meals removed by it are skipped.
                active = Observe(player);
                if (!_meals.ContainsKey(meal.Id)) continue;
                FoodState existing = Find(active, meal.Kind);
                // An absent food needs a free slot; with every slot used it is retried after the
                // retry delay, which is now + 1 with the default setting.
                if (existing == null && active.Count >= _capacity)
                {
                    meal.NextTry = now + Math.Max(0.1, _retry());
                    continue;
                }
                // An absent food starts from zero, so any positive time after eating confirms it.
                float before = existing == null ? 0f : _api.Remaining(existing.Token);
                ConsumeResult result;
                _automatic = true;
                try { result = _api.ConsumeSame(player, meal.Kind); } finally { _automatic = false; }
                if (result == ConsumeResult.Eaten)
                    _confirmation = new Confirmation { Meal = meal, BeforeRemaining = before, Deadline = now + 5d };
                active = Observe(player);
                if (Confirmed(meal, before, active))
                {
                    meal.NextTry = 0d;
                    _confirmation = null;
                    meal.OutOfStock = false;
                }
                else if (result == ConsumeResult.Missing)
                {
                    // An empty stock does not use up the attempt: the loop moves on to the next
                    // due meal in the same tick.
                    meal.OutOfStock = true;
                    meal.NextTry = now + Math.Max(0.1, _retry());
                    continue;
                }
                else if (result == ConsumeResult.Blocked) meal.NextTry = now + Math.Max(0.1, _retry());
                // Every outcome except an unconfirmed Missing ends the tick here; Blocked also
                // delays this meal by the retry time.
                _nextAction = now + 1d; // au plus une consommation par seconde
                return;
            }
        }

        internal void CancelFor(object player)
        {
            if (player == _api.LocalPlayer) Reset();
        }

        /// <summary>
        /// Clears the owner as well, so the next Ready adopts the current local player afresh.
        /// </summary>
        internal void Reset()
        {
            _owner = null;
            _meals.Clear(); _lastActive.Clear(); _confirmation = null;
            _nextAction = 0d; _order = 0; _capacity = 3; _automatic = false;
        }

        /// <summary>
        /// LastToken and LastTime are the previous observation used to detect a re-eat; a NextTry
        /// of 0 means due at once; OutOfStock puts a meal first in eviction.
        /// </summary>
        private sealed class Meal { internal string Id; internal FoodKind Kind; internal float Duration; internal object LastToken; internal float LastTime; internal double NextTry; internal long Order; internal bool OutOfStock; }
        /// <summary>
        /// BeforeRemaining is the time left when eating was attempted; Deadline is the clock value
        /// after which the attempt is given up.
        /// </summary>
        private sealed class Confirmation { internal Meal Meal; internal float BeforeRemaining; internal double Deadline; }
    }
}
