/*
 * Turns a set of machine measurements into a 0–100 health score, a status and a list of French
 * explanation messages. Calculate passes one shared reasons list to each penalty method in turn.
 * Each method adds at most one message, and only when it deducts points, then returns those
 * points. The points are summed and subtracted from 100. Messages therefore appear in call order:
 * disk, memory, drivers, clutter, restore points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;

namespace NorleLin.Diagnostics;

public readonly record struct HealthFactors(
    IReadOnlyList<DiskInfo> Disks,
    double RamUsedPercent,
    int DriversWithProblems,
    long ReclaimableBytes = 0,
    bool? RestorePointsEnabled = null);
public readonly record struct HealthAssessment(int Score, HealthStatus Status, IReadOnlyList<string> Reasons);
public static class HealthScoreCalculator
{
    private const int GoodThreshold = 80;
    private const int WarningThreshold = 50;
    /// <summary>
    /// 5 GiB, or 5 × 1024³ bytes. The L suffix keeps the multiplication in long arithmetic, because
    /// the product is larger than int can hold.
    /// </summary>
    private const long ClutterThresholdBytes = 5L * 1024 * 1024 * 1024;
    public static HealthAssessment Calculate(HealthFactors factors)
    {
        var reasons = new List<string>();
        var penalty = PenalizeDisks(factors.Disks, reasons)
            + PenalizeMemory(factors.RamUsedPercent, reasons)
            + PenalizeDrivers(factors.DriversWithProblems, reasons)
            + PenalizeClutter(factors.ReclaimableBytes, reasons)
            + PenalizeRestorePoints(factors.RestorePointsEnabled, reasons);
        // The maximum total penalty is 45+20+25+12+10 = 112, so the clamp stops the score from
        // going negative. Example: a disk with 8 % free costs 35 and RAM at 88 % costs 12, giving
        // 100 − 47 = 53, which is Warning.
        var score = Math.Clamp(100 - penalty, 0, 100);
        return new HealthAssessment(score, ToStatus(score), reasons);
    }
    private static int PenalizeDisks(IReadOnlyList<DiskInfo> disks, List<string> reasons)
    {
        if (disks is null || disks.Count == 0) return 0;
        // Only the disk with the highest UsedPercent is scored, so several nearly full disks cost
        // no more than one.
        var fullest = disks.MaxBy(d => d.UsedPercent);
        // A disk that reports a total size of zero or less is not scored at all.
        if (fullest is null || fullest.TotalBytes <= 0) return 0;
        var free = 100.0 - fullest.UsedPercent;
        // Bands are tested from top to bottom with strict bounds. So 4.9 % free costs 45, exactly
        // 5 % costs 35, and 40 % or more costs nothing and gives an empty reason.
        var (points, reason) = free switch
        {
            < 5 => (45, $"Le disque {fullest.Name} est saturé ({free:0.#} % libre). Windows ne peut plus travailler correctement."),
            < 10 => (35, $"Le disque {fullest.Name} est presque plein ({free:0.#} % libre)."),
            < 15 => (25, $"Le disque {fullest.Name} manque sérieusement d'espace ({free:0.#} % libre)."),
            < 25 => (15, $"Le disque {fullest.Name} se remplit ({free:0.#} % libre)."),
            < 40 => (8, $"Le disque {fullest.Name} est occupé à {fullest.UsedPercent:0} %. Rien d'urgent, mais surveillez-le."),
            _ => (0, string.Empty)
        };
        if (points > 0) reasons.Add(reason);
        return points;
    }
    private static int PenalizeMemory(double ramUsedPercent, List<string> reasons)
    {
        // Bounds here are inclusive, unlike the disk bands: exactly 85 % costs 12 and 69.9 % costs
        // nothing.
        var (points, reason) = ramUsedPercent switch
        {
            >= 95 => (20, $"La mémoire vive est saturée ({ramUsedPercent:0} %). Windows pagine sur le disque."),
            >= 85 => (12, $"La mémoire vive est très sollicitée ({ramUsedPercent:0} % utilisée)."),
            >= 70 => (6, $"La mémoire vive est bien remplie ({ramUsedPercent:0} % utilisée)."),
            _ => (0, string.Empty)
        };
        if (points > 0) reasons.Add(reason);
        return points;
    }
    private static int PenalizeDrivers(int driversWithProblems, List<string> reasons)
    {
        if (driversWithProblems <= 0) return 0;
        reasons.Add(driversWithProblems == 1
            ? "Un pilote est signalé en défaut par Windows."
            : $"{driversWithProblems} pilotes sont signalés en défaut par Windows.");
        // Costs 12 per faulty driver, capped at 25: one costs 12, two cost 24, three or more cost
        // 25.
        return Math.Min(driversWithProblems * 12, 25);
    }
    private static int PenalizeClutter(long reclaimableBytes, List<string> reasons)
    {
        if (reclaimableBytes < ClutterThresholdBytes) return 0;
        var gigabytes = reclaimableBytes / 1024.0 / 1024.0 / 1024.0;
        // Example: 30 GiB reclaimable gives 8 points, and anything from 5 GiB up to just under 20
        // GiB gives 4.
        var points = gigabytes switch { >= 50 => 12, >= 20 => 8, _ => 4 };
        reasons.Add($"{gigabytes:0.#} Go de fichiers temporaires et de caches peuvent être récupérés.");
        return points;
    }
    private static int PenalizeRestorePoints(bool? enabled, List<string> reasons)
    {
        // An unknown state (null) is treated like enabled, so only an explicit false costs 10
        // points.
        if (enabled is null or true) return 0;
        reasons.Add("La protection du système est désactivée : aucun retour en arrière ne sera possible en cas de problème.");
        return 10;
    }
    /// <summary>
    /// The status thresholds are inclusive: 80 is Healthy, 79 and 50 are Warning, 49 is Critical.
    /// </summary>
    private static HealthStatus ToStatus(int score) => score switch
    {
        >= GoodThreshold => HealthStatus.Healthy,
        >= WarningThreshold => HealthStatus.Warning,
        _ => HealthStatus.Critical
    };
}
