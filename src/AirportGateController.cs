using Pathing;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using static Aircraft;


public class AirportGateController : MonoBehaviour, IAirportController
{
	[SerializeField]
	private AirportPathing airportPathing;
	[SerializeField]
	private SessionInformationAsset sessionAsset;
	[SerializeField]
	private bool drawGates;
	[SerializeField]
	private bool drawPlayerOptions;

	private Airport airport;

	private List<WorldCoordinate> playerDestinationParkingOptions;
	private bool playerDestinationParkingOptionsClassified;

	public void SyncAirport(Airport airport, AirportInstance airportInstance)
	{
		this.airport = airport;
	}

	public List<GateDetails> ReturnAllGates()
	{
		return airport.gates.Where(aGate => aGate.gateType != GateDetails.GateType.None && aGate.gateType != GateDetails.GateType.Dock).ToList();
	}

	public List<GateDetails> ReturnAllGatesIncTrafficParked()
	{
		return airport.gates.Where(aGate => aGate.gateType != GateDetails.GateType.None && aGate.gateType != GateDetails.GateType.Dock
		&& (aGate.ParkedAircraft == null 
		|| (aGate.ParkedAircraft.AILogicController != null && !aGate.ParkedAircraft.IsPlayer && aGate.ParkedAircraft.AILogicController.CurrentFlightState == TrafficAI.FlightState.Parked))).ToList();
	}

	public List<GateDetails> ReturnAllAvailableGates()
	{
		return airport.gates.Where(aGate => aGate.gateType != GateDetails.GateType.None && aGate.gateType != GateDetails.GateType.Dock && !aGate.IsOccupied).ToList();
	}

	public List<GateDetails> ReturnAllGatesByType(GateDetails.GateType queryGateType, Aircraft aircraft, bool incOccupied = true)
	{
		List<GateDetails> allGatesOfTypes = new List<GateDetails>();

		//only return gates within 10 metres of the acft parking radius - otherwise after moving back will look a bit wierd - small props etc
		int gateRadiusToUse = (int)aircraft.AircraftData.ParkingRadius;
		// GA aircraft are almost never larger than ~30m radius, and the loose
		// 100m ceiling was letting Cessnas capture wide-body ramp gates many
		// km from the runway exit. For GA, prefer gates within a tight band
		// of the acft's own radius; only fall through to the original loose
		// range if that yields zero candidates.
		float maxRadius = aircraft.AircraftPerformanceData.isGA ? gateRadiusToUse + 5f : 100f;

		foreach (var aGate in incOccupied ? ReturnAllGates() : ReturnAllAvailableGates()) 
		{
			if (aGate.gateType == queryGateType && aGate.radius > (gateRadiusToUse - 10) && aGate.radius < maxRadius)
				allGatesOfTypes.Add(aGate);
		}

		//if we don't have any, let's go with larger gates in general - do not search by radius
		if (allGatesOfTypes.Count == 0)
		{
			foreach (var aGate in incOccupied ? ReturnAllGates() : ReturnAllAvailableGates()) 
			{
				if (aGate.gateType == queryGateType && aGate.radius > gateRadiusToUse)
					allGatesOfTypes.Add(aGate);
			}
		}

		return allGatesOfTypes;
	}

	GateDetails ReturnFirstAvailableGate(GateDetails.GateType useGateType, CommonData commonData, Vector3 nearToPos, Aircraft aircraft, bool useRealLifeParking = true, bool includeOccupied = true)
	{
		Vector3 parkingPositionToUse = nearToPos;
		float distanceComparison = float.MaxValue;

		//this will change to true if we have a match
		aircraft.AircraftStateFlags.realWorldGate = false;

		if(useRealLifeParking)
		{
			var allParkingForAirportOperator = commonData.AirportParking.AirportParkingList.FindAll(a => a.airportICAO == this.airport.icaoId
			&& a.aircraftType == aircraft.AircraftData.IcaoType);

			// Narrows to the player's airline only when that airline has at least one row.
			// Otherwise all operators are kept.
			if (!string.IsNullOrEmpty(aircraft.FlightPlan.planAirlineIcao) && allParkingForAirportOperator.Exists(a => a.aircraftOpeartor == aircraft.FlightPlan.planAirlineIcao))
				allParkingForAirportOperator.RemoveAll(a => a.aircraftOpeartor != aircraft.FlightPlan.planAirlineIcao);

			// The same narrowing is applied for domestic or international.
			if (allParkingForAirportOperator.Exists(a => a.isDomestic == aircraft.FlightPlan.isDomestic))
				allParkingForAirportOperator.RemoveAll(a => a.isDomestic != aircraft.FlightPlan.isDomestic);

			if (allParkingForAirportOperator != null && allParkingForAirportOperator.Count > 0)
			{
				var closestMatch = allParkingForAirportOperator.First();
				//lets check each to find closest
				foreach (var aMatch in allParkingForAirportOperator)
				{
					float distance = TransformUtilities.WorldCoordDistanceComparison(aMatch.parkingPosition, aircraft.WorldPosition.worldCoord);

					if (distance < distanceComparison)
					{
						closestMatch = aMatch;
						distanceComparison = distance;
					}
				}

				//transform to local
				parkingPositionToUse = TransformUtilities.TransformCoord(closestMatch.parkingPosition, commonData.PlayerData);
				// realWorldGate marks that the search centre came from real-world data. The gate
				// chosen can still be some distance away.
				aircraft.AircraftStateFlags.realWorldGate = true;
			}
		}

		var allGatesAvaialbleOfType = ReturnAllGatesByType(useGateType, aircraft, includeOccupied);
		distanceComparison = float.MaxValue;
		GateDetails selectedGate = null;

		foreach (var aGate in allGatesAvaialbleOfType)
		{
			var distnace = Vector3.Distance(aGate.Position, parkingPositionToUse);
			// The check uses <=, so among equal distances the later gate in the list wins.
			if (distnace <= distanceComparison && !ReturnGateOccupied(aGate.GateNameNumberInternal) && !CheckGateNamingConflict(aGate))
			{
				distanceComparison = distnace;
				selectedGate = aGate;
			}
		}

		//return selected gate (could well be null if all gates filled)
		return selectedGate;
	}

	public bool ReturnGateOccupied(string gateNameInternal)
	{
		foreach (var gate in airport.gates)
		{
			if (gate.GateNameNumberInternal == gateNameInternal)
			{
				return gate.IsOccupied;
			}
		}

		return false;
	}

	//should be called BEFORE the aircraft is parked as it will try to move the aircraft to parking position. 
	//if this aircraft is parked up at estimated arrival, this should be called by aircraft spawner when we move underway as it does move the aircraft.
	public GateDetails AssignGateByPositionPlayer(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath)
	{
		GateDetails gateSelected = null;

		// One-shot classification: rank candidates by phase before the per-part spawn loop runs
		if (playerDestinationParkingOptions != null && playerDestinationParkingOptions.Count > 0 && !playerDestinationParkingOptionsClassified)
		{
			ClassifyAndTrimPlayerParkingOptions(aircraft, commonData);
			playerDestinationParkingOptionsClassified = true;
		}

		if (playerDestinationParkingOptions != null && playerDestinationParkingOptions.Count > 0)
		{
			// The pick is uniform across the options that survived the ranking, which spreads
			// players across equally good parking.
			int indexOfChosenParking = UnityEngine.Random.Range(0, playerDestinationParkingOptions.Count);

			gateSelected = AssignGateByPositionTraffic(aircraft, commonData, moveToGate, generateOutgoingPath, playerDestinationParkingOptions[indexOfChosenParking], forceRemove: true, justReturnGate: true, compareIsAccurate: true);

			if (gateSelected == null)
			{
				// A candidate that fits no gate is removed before the retry. The list shrinks on
				// every call, so the recursion ends when the list runs out.
				playerDestinationParkingOptions.RemoveAt(indexOfChosenParking);

				// Bug C: every closest-candidate fit check rejected this parking — the rendered spawn exclusion
				// expects the plane somewhere, so re-roll from the remaining parking options instead of falling
				// through to RAMP/START1 generic fallbacks (which cause out-of-bounds spawns on tightly-spaced airports).
				if (playerDestinationParkingOptions.Count > 0)
				{
					// The retry skips classification, because the flag is already set. When the
					// last option is removed, control falls through to the random-gate fallback
					// below.
					return AssignGateByPositionPlayer(aircraft, commonData, moveToGate, generateOutgoingPath);
				}
			}
		}
		else if(gateSelected == null)
		{
			if (!aircraft.AircraftPerformanceData.canUseGates)
				gateSelected = ReturnFirstAvailableGate(GateDetails.GateType.Ramp, commonData, aircraft.WorldPosition.Position, aircraft);
			else
			{
				//find a gate based off cargo or not, then if not found fall through to any available ramp, then if not found fall through to remote parking start1s 
				gateSelected = ReturnFirstAvailableGate(aircraft.AircraftData.IsCargo ? GateDetails.GateType.Cargo : GateDetails.GateType.Gate, commonData, aircraft.WorldPosition.Position, aircraft);
				if (gateSelected == null)
					gateSelected = ReturnFirstAvailableGate(GateDetails.GateType.Ramp, commonData, aircraft.WorldPosition.Position, aircraft);
				else if (gateSelected == null)
					gateSelected = ReturnFirstAvailableGate(aircraft.AircraftData.IsCargo ? GateDetails.GateType.MilitaryCargo : GateDetails.GateType.MilitaryCombat, commonData, aircraft.WorldPosition.Position, aircraft);
			}
		}

		//could not find open gate so lets compromise and pick any available location otherwise spawn last ramp
		if (gateSelected == null)
		{
			var allGateTypesToCheck = new HashSet<GateDetails.GateType>();
			allGateTypesToCheck.Add(GateDetails.GateType.Gate);
			allGateTypesToCheck.Add(GateDetails.GateType.Cargo);
			allGateTypesToCheck.Add(GateDetails.GateType.Ramp);
			allGateTypesToCheck.Add(GateDetails.GateType.MilitaryCargo);
			allGateTypesToCheck.Add(GateDetails.GateType.MilitaryCombat);
			// Takes a random unoccupied gate of any listed type. ReturnRandomGate falls back to
			// any gate at all, occupied or not, when none qualifies.
			gateSelected = ReturnRandomGate(allGateTypesToCheck, true);
		}

		//this means there is not a single gate in this airport - should not happen
		if (gateSelected == null)
		{
			return null;
		}

		//this shouldnt happen as it will be previously made available but check just in case
		else if (gateSelected.IsOccupied)
		{
			//this means its a traffic controlled gate (AI) and we need to remove it
			if(!gateSelected.ParkedAircraft.IsPlayer)
				gateSelected.ParkedAircraft.Remove(true);
		}

		// The gate is claimed before the aircraft moves, so other lookups during this frame
		// already see it as occupied.
		gateSelected.SetParkedAircaft(aircraft);
		aircraft.AircraftData.SetGateOccupied(gateSelected);

		if (moveToGate)
		{
			// The gate's local position is turned back into latitude/longitude so the player is
			// placed exactly on the gate.
			WorldCoordinate newPlayerLocation = TransformUtilities.InverseTransformCoord(gateSelected.Position, commonData.PlayerData);

			commonData.PlayerData.playerLatitude = newPlayerLocation.latitude;
			commonData.PlayerData.playerLongitude = newPlayerLocation.longitude;

			//assign heading the same as parking heading
			commonData.PlayerData.playerAircraft.AircraftData.SetHeadingTrue(gateSelected.heading);
			commonData.PlayerData.trueHeading = gateSelected.heading;
			commonData.PlayerData.magneticHeading = gateSelected.heading;
		}

		string useThisRunway = aircraft.FlightPlan.planDepartRunway;

		if (string.IsNullOrEmpty(useThisRunway))
		{
			// A runway that was looked up is stored on the flight plan, so later calls reuse it.
			// No path is generated if no runway resolves.
			useThisRunway = aircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
		}

		if (!string.IsNullOrEmpty(useThisRunway) && generateOutgoingPath)
		{
			airportPathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, useThisRunway, aircraft.AircraftStateFlags.assignedExtendedThreshold);
		}

		// Set on every successful assignment, including when no path was generated.
		aircraft.AircraftStateFlags.forceSplineRegeneration = true;

		return gateSelected;
	}

	// Bug D: drop candidates that exist only at a "lower tier" than the best (e.g. Mostly-captive Ramp_G
	// or Ramp_Misc) when a Gate / Cargo / EXA_Parking parking is available. Keep the best tier intact
	// so the round-robin distributes across the full work pool. Falls back to first-available on empty.
	private void ClassifyAndTrimPlayerParkingOptions(Aircraft aircraft, CommonData commonData)
	{
		List<(WorldCoordinate candidate, int phase)> classified = new List<(WorldCoordinate, int)>();
		int originalCount = playerDestinationParkingOptions.Count;

		foreach (WorldCoordinate candidate in playerDestinationParkingOptions)
		{
			int matched;
			// The dry run uses justReturnGate, so nothing is parked or moved. forceRemove is still
			// set, so a gate held by an AI aircraft can still match, but that aircraft is not
			// removed during classification.
			GateDetails g = AssignGateByPositionTraffic(aircraft, commonData, false, false, candidate, out matched, forceRemove: true, justReturnGate: true, compareIsAccurate: true);
			// matched is 0 when nothing matched. Lower phases are better: 1 is the tight match
			// near the requested position, and 6 is any gate of a suitable size anywhere at the
			// airport.
			if (g != null && matched > 0)
				classified.Add((candidate, matched));
		}

		if (classified.Count == 0)
		{
			// Clearing the list sends the next assignment down the generic gate-type path.
			playerDestinationParkingOptions.Clear();
			EventLogger.Log(string.Format("[Parking] {0}: classified {1} candidates, none matched any cascade phase - falling back to first-available", airport.icaoId, originalCount), false);
			return;
		}

		// Example: phases {1,3,1,6} keep the two phase-1 candidates.
		int bestPhase = classified.Min(c => c.phase);
		playerDestinationParkingOptions = classified.Where(c => c.phase == bestPhase).Select(c => c.candidate).ToList();
		EventLogger.Log(string.Format("[Parking] {0}: classified {1} candidates, kept {2} at best tier (phase {3})", airport.icaoId, originalCount, playerDestinationParkingOptions.Count, bestPhase), false);
	}

	public void MarkPlayerClosetGateOccupied(CommonData commonData)
	{
		GateDetails selectedGate = null;

		var allGates = ReturnAllGates();

		if (allGates.Count == 0)
			return;

		WorldCoordinate closestToPlayer = new WorldCoordinate(commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude);

		double distance = double.MaxValue;

		foreach (var gate in allGates)
		{
			var compareDistance = TransformUtilities.WorldCoordDistanceComparison(closestToPlayer, gate.WorldCoord);
			if (compareDistance <= distance)
			{
				distance = compareDistance;
				selectedGate = gate;
			}
		}

		if (selectedGate == null)
			return;

		//can safely remove here as this is as the last thing after departure
		if (selectedGate.IsOccupied && selectedGate.ParkedAircraft != commonData.PlayerData.playerAircraft)
		{
			// Whatever else is parked here is removed; the player aircraft itself stays on a repeat call.
			selectedGate.ParkedAircraft.Remove(true);
		}

		selectedGate.SetParkedAircaft(commonData.PlayerData.playerAircraft);
		commonData.PlayerData.playerAircraft.AircraftData.SetGateOccupied(selectedGate);

		//once assigned we need a departure runway assigned otherwise generation will not happen
		string useThisRunway = commonData.PlayerData.playerAircraft.FlightPlan.planDepartRunway;

		if (string.IsNullOrEmpty(useThisRunway))
		{
			useThisRunway = commonData.PlayerData.playerAircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(commonData.PlayerData.playerAircraft, commonData.PlayerData);
		}

		if (!string.IsNullOrEmpty(useThisRunway))
		{
			airportPathing.GenerateOutgoingPathByGateRadius(commonData.PlayerData.playerAircraft.WorldPosition, useThisRunway, commonData.PlayerData.playerAircraft.AircraftStateFlags.assignedExtendedThreshold);
		}
	}

	public void UpdateAssignedGate(Aircraft aircraft, Airport airport, GateDetails newGate)
	{
		aircraft.AircraftData.SetGateOccupied(newGate);

		//Update the gate inside airport data - exception case is modifyed gates during airliner servicing.
		var airportStaticData = airport.gates.Find(aGate => aGate.GateNameNumberInternal == newGate.GateNameNumberInternal);
		// Find returns null when no gate has this internal name, which makes the next lines fail.
		if (airportStaticData.ParkedAircraft != null && !airportStaticData.ParkedAircraft.IsPlayer)
		{
			airportStaticData.ParkedAircraft.Remove(true);
		}
		airportStaticData.SetParkedAircaft(aircraft);
	}

	//called by main and traffic aircraft
	public GateDetails AssignGateByPositionTraffic(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath, WorldCoordinate comparePosition, bool forceRemove = false, bool justReturnGate = false, bool compareIsAccurate = false)
	{
		int matchedPhase;
		return AssignGateByPositionTraffic(aircraft, commonData, moveToGate, generateOutgoingPath, comparePosition, out matchedPhase, forceRemove, justReturnGate, compareIsAccurate);
	}

	/// <summary>
	/// The search runs through phases from strict to loose. Each phase widens the size band and the
	/// search distance step by step, and the first gate that fits ends the search. matchedPhase
	/// records which phase succeeded.
	/// </summary>
	public GateDetails AssignGateByPositionTraffic(Aircraft aircraft, CommonData commonData, bool moveToGate, bool generateOutgoingPath, WorldCoordinate comparePosition, out int matchedPhase, bool forceRemove = false, bool justReturnGate = false, bool compareIsAccurate = false)
	{
		matchedPhase = 0;
		GateDetails gateSelected = null;
		string aircraftAirlineCode = aircraft.AircraftData.CallsignIcao;

		List<GateDetails> allGatesAndFromRealParking = ReturnAllGatesIncTrafficParked();

		//may or may not be required
		allGatesAndFromRealParking.RemoveAll(a => a.gateType == GateDetails.GateType.Gate && aircraft.AircraftData.IsCargo);
		allGatesAndFromRealParking.RemoveAll(a => a.gateType == GateDetails.GateType.Cargo && !aircraft.AircraftData.IsCargo);
		if(!aircraft.IsPlayer)
			allGatesAndFromRealParking.RemoveAll(a => a.gateType == GateDetails.GateType.MilitaryCombat || a.gateType == GateDetails.GateType.MilitaryCargo);

		//forcing aircraft to use gates always - ramps are removed
		if(airport.ForceGates && aircraft.AircraftPerformanceData.canUseGates)
			allGatesAndFromRealParking.RemoveAll(a => a.gateType == GateDetails.GateType.Ramp);

		// Gates that hold the player are never candidates for any aircraft.
		allGatesAndFromRealParking.RemoveAll(a => a.ParkedAircraft != null && a.ParkedAircraft.IsPlayer);

		var compareToFromWorldCoordToLocal = TransformUtilities.TransformCoord(comparePosition, commonData.PlayerData);

		//By ICAO
		float baseDistanceRadius = aircraft.AircraftData.ParkingRadius;
		//deal with gates being wider than the aircraft - we need allowances both above and below
		float[] adjustAdditionalWidthAllowanceUpper = new float[] { 0.25f, 0.5f, 0.75f, 1.00f };
		float[] adjustAdditionalWidthAllowanceLower = new float[] { 0.10f, 0.15f, 0.20f, 0.25f };

		//For aircraft without known ICAO types - use FAA Approach Category as an alternative (add more factors as required) - cat D used for default
		float[] adjustGateUpperWidthsByFAACategory = new float[] { 0.20f, 0.25f, 0.30f, 0.40f, 0.50f, 0.60f, 0.80f };
		float[] adjustGateLowerWidthsByFAACategory = new float[] { 0.00f, 0.01f, 0.01f, 0.02f, 0.03f, 0.04f, 0.05f };

		// These are squared distances. 16 is 4 m.
		float[] compareDistanceRadiusSuperAccurate = new float[]
		{
		   16f
		};

		// These are squared distances: 8, 12, 15, 30, 50, 100 and 250 m.
		float[] compareDistanceRadiusAccurate = new float[]
		{
			64f,
			144f,
			225f,
			900f,
			2500f,
			10000f,
			62500f
		};

		//super accurate check - no need for match airline code - preference exact boundary to give pose with gates being wider than the acft - only do if essentail
		//required as it removes the odd case where an acft will fit in a slightly larger gate that is far away. 
		if(compareIsAccurate)
		{
			//cycles
			for (int b = 0; b < compareDistanceRadiusSuperAccurate.Count(); b++)
			{
				//upper bounds
				for (int c = 0; c < adjustAdditionalWidthAllowanceUpper.Count(); c++)
				{
					//for upper range
					float upper = baseDistanceRadius + ((baseDistanceRadius) * adjustAdditionalWidthAllowanceUpper[c]);

					//for lower range
					float lower = baseDistanceRadius - ((baseDistanceRadius) * adjustAdditionalWidthAllowanceLower[c]);

					//return all gates within size range and ensure comparison is tighter than within a close range - we still have a preference new new closer than old. 
					var gatesInRejectedRangeSuperAccurate = allGatesAndFromRealParking.Any(aGate => aGate.radius >= lower && aGate.radius <= upper
					&& (aGate.Position - compareToFromWorldCoordToLocal).sqrMagnitude < compareDistanceRadiusSuperAccurate[b]);

					if (gatesInRejectedRangeSuperAccurate)
					{
						//try to assign gate with no airline code matching 
						gateSelected = TryAssignGateFromCandidates(allGatesAndFromRealParking, upper, lower, compareDistanceRadiusSuperAccurate[b], false, 
							aircraftAirlineCode, baseDistanceRadius, aircraft, compareToFromWorldCoordToLocal, includeOccupied: true);
						// A failed attempt leaves this inner loop but keeps the outer cycle going,
						// so a size band that found nothing is not followed by wider bands at the
						// same distance.
						if (gateSelected == null) break;
						// A tight match may take an occupied spot. Setting forceRemove also makes
						// later steps remove the current occupant.
						forceRemove = true; // looks good - let's force occupied spot is ok
						matchedPhase = 1;
						break;
					}
				}

				if (gateSelected != null) break;
			}
		}


		//remove gates that are taken if we don't want to force removal (aka allow those with aircraft to be removed for some reaon)
		//with each run we are more relaxed and increasing the range - without forcing OFF
		if(gateSelected == null)
		{
			// Occupied gates are filtered out only after the super-accurate phase, which
			// deliberately keeps them.
			if (!forceRemove)
			{
				allGatesAndFromRealParking.RemoveAll(aGate => aGate.IsOccupied);
			}

			//some RW gates may not be flagged as cannot use if the the plane is GA - remove all gates.
			allGatesAndFromRealParking.RemoveAll(a => a.gateType == GateDetails.GateType.Gate && !aircraft.AircraftPerformanceData.canUseGates);
		}

		//first level - check airline code and gate closest to the desired position  basr ontacraft identity
		if (gateSelected == null && compareIsAccurate && existsAirlineGateMapping.Contains(aircraftAirlineCode))
		{
			//cycle the compareFurther
			for (int c = 0; c < compareDistanceRadiusAccurate.Count() && gateSelected == null; c++)
			{
				//cycles - loosen aircraft width comparision with each run
				 for (int b = 0; b < adjustAdditionalWidthAllowanceUpper.Count(); b++)
				 {
					//for upper range
					float upper = baseDistanceRadius + ((baseDistanceRadius) * adjustAdditionalWidthAllowanceUpper[b]);

					//for lower range
					float lower = baseDistanceRadius - ((baseDistanceRadius) * adjustAdditionalWidthAllowanceLower[b]);

					//return all gates within size range and ensure comparison is tighter than within a close range - we still have a preference new new closer than old. 
					var gatesInRejectedRangeFullyAccurate = allGatesAndFromRealParking.Any(aGate =>
					{
						if (aGate.radius >= lower && aGate.radius <= upper)
						{
							//how far away is the gate
							var compareDistance = (aGate.Position - compareToFromWorldCoordToLocal).sqrMagnitude;
							if (compareDistance < compareDistanceRadiusAccurate[c])
							{
								if (aGate.AllowedAirlineCodes.Count == 0 || aGate.AllowedAirlineCodes.Contains(aircraftAirlineCode))
								{
									return true;
								}
							}
						}

						return false;
					});

					if (gatesInRejectedRangeFullyAccurate)
					{
						//try to assign gate with no airline code matching
						gateSelected = TryAssignGateFromCandidates(allGatesAndFromRealParking, upper, lower, compareDistanceRadiusAccurate[c], 
							true, aircraftAirlineCode, baseDistanceRadius, aircraft, compareToFromWorldCoordToLocal, forceRemove);
						// A failed attempt stops the width sweep for this distance, and the next
						// larger distance is tried.
						if (gateSelected == null) break;
						matchedPhase = 2;
						break;
					}
				}
			}
		}

		//second level - ignore airline code and use gate closest to the desired position (but not any closer - e.g we may be assigned gate D63 - but all we have is a B) 
		if (gateSelected == null && compareIsAccurate)
		{
			//cycle the compareFurther
			for (int c = 0; c < compareDistanceRadiusAccurate.Count() && gateSelected == null; c++)
			{
				//cycles - loosen aircraft width comparision with each run
				 for (int b = 0; b < adjustAdditionalWidthAllowanceUpper.Count(); b++)
				 {
					//for upper range
					float upper = baseDistanceRadius + ((baseDistanceRadius) * adjustAdditionalWidthAllowanceUpper[b]);

					//for lower range
					float lower = baseDistanceRadius - ((baseDistanceRadius) * adjustAdditionalWidthAllowanceLower[b]);

					//return all gates within size range and ensure comparison is tighter than within a close range - we still have a preference new new closer than old. 
					var gatesInRejectedRangePartialAccuracy = allGatesAndFromRealParking.Any(aGate => aGate.radius >= lower && aGate.radius <= upper
					&& (aGate.Position - compareToFromWorldCoordToLocal).sqrMagnitude < compareDistanceRadiusAccurate[c]);

					if (gatesInRejectedRangePartialAccuracy)
					{
						//try to assign gate with no airline code matching
						gateSelected = TryAssignGateFromCandidates(allGatesAndFromRealParking, upper, lower, compareDistanceRadiusAccurate[c], 
							false, aircraftAirlineCode, baseDistanceRadius, aircraft, compareToFromWorldCoordToLocal, forceRemove);
						if (gateSelected == null) break;
						matchedPhase = 3;
						break;
					}
				}
			}
		}

		//third level - ignore gate closeness - and allows slightly larger gates - only for cargo/service parking (ramps), use gates or all cargo/military cargo
		//noting they can move somewhere new in time if forceRemove is true
		if (gateSelected == null && aircraft.AircraftPerformanceData.canUseGates && existsAirlineGateMapping.Contains(aircraftAirlineCode))
		{
			GateDetails.GateType parkingGateTypeRequired = aircraft.AircraftData.IsCargo ? GateDetails.GateType.Cargo : GateDetails.GateType.Gate;
			for (int b = 0; b < adjustGateUpperWidthsByFAACategory.Count() && gateSelected == null; b++)
			{
				//for upper range
				float upper = baseDistanceRadius + ((baseDistanceRadius) * adjustGateUpperWidthsByFAACategory[b]);

				//for lower range
				float lower = baseDistanceRadius - ((baseDistanceRadius) * adjustGateLowerWidthsByFAACategory[b]);

				//return all gates within size range and ensure comparison is tighter than within a close range - we still have a preference new new closer than old. 
				var gatesInLowRange = allGatesAndFromRealParking.Any(aGate =>
				{
					if (aGate.gateType == parkingGateTypeRequired && aGate.radius >= lower && aGate.radius <= upper)
					{
						if (aGate.AllowedAirlineCodes.Count == 0 || aGate.AllowedAirlineCodes.Contains(aircraftAirlineCode))
						{
							return true;
						}
					}

					return false;
				});

				if (gatesInLowRange)
				{
					//try to assign gate with no airline code matching
					gateSelected = TryAssignGateFromCandidates(allGatesAndFromRealParking, upper, lower, float.MaxValue, true, 
						aircraftAirlineCode, baseDistanceRadius, aircraft, compareToFromWorldCoordToLocal, forceRemove, parkingGateTypeRequired);
					if (gateSelected == null) break;
					matchedPhase = 4;
					break;
				}
			}
		}

		//fourth level - cargo Cargo gates for cargo or use gate for non cargo gates with no airline code mapping
		//noting they can move somewhere new in time if forceRemove is true
		if (gateSelected == null && aircraft.AircraftPerformanceData.canUseGates)
		{
			GateDetails.GateType parkingGateTypeRequired = aircraft.AircraftData.IsCargo ? GateDetails.GateType.Cargo : GateDetails.GateType.Gate;
			for (int b = 0; b < adjustGateUpperWidthsByFAACategory.Count() && gateSelected == null; b++)
			{
				//for upper range
				float upper = baseDistanceRadius + ((baseDistanceRadius) * adjustGateUpperWidthsByFAACategory[b]);

				//for lower range
				float lower = baseDistanceRadius - ((baseDistanceRadius) * adjustGateLowerWidthsByFAACategory[b]);

				//return all gates within size range and ensure comparison is tighter than within a close range - we still have a preference new new closer than old. 
				var gatesInLowRange = allGatesAndFromRealParking.Any(aGate =>
				{
					if (aGate.gateType == parkingGateTypeRequired && aGate.radius >= lower && aGate.radius <= upper)
					{
						return true;
					}

					return false;
				});

				if (gatesInLowRange)
				{
					//try to assign gate with no airline code matching
					gateSelected = TryAssignGateFromCandidates(allGatesAndFromRealParking, upper, lower, float.MaxValue, false, 
						aircraftAirlineCode, baseDistanceRadius, aircraft, compareToFromWorldCoordToLocal, forceRemove, parkingGateTypeRequired);
					if (gateSelected == null) break;
					matchedPhase = 5;
					break;
				}
			}
		}

		//level five - throws normal rules out and just finds gates at anywhere at the airport even if occupied with the right dimensions
		if (gateSelected == null)
		{
			for (int b = 0; b < adjustGateUpperWidthsByFAACategory.Count() && gateSelected == null; b++)
			{
				//for upper range
				float upper = baseDistanceRadius + ((baseDistanceRadius) * adjustGateUpperWidthsByFAACategory[b]);

				//for lower range
				float lower = baseDistanceRadius - ((baseDistanceRadius) * adjustGateLowerWidthsByFAACategory[b]);

				//return all gates within size range
				var gatesInLowRange = allGatesAndFromRealParking.Any(aGate =>
				{
					if (aGate.radius >= lower && aGate.radius <= upper)
					{
						return true;
					}

					return false;
				});

				if (gatesInLowRange)
				{
					//try to assign gate with no airline code matching
					gateSelected = TryAssignGateFromCandidates(allGatesAndFromRealParking, upper, lower, float.MaxValue, false, 
						aircraftAirlineCode, baseDistanceRadius, aircraft, compareToFromWorldCoordToLocal, forceRemove);
					if (gateSelected == null) break;
					matchedPhase = 6;
					break;
				}
			}
		}

		//recursion for more flexibility -- do not need to maintain force unoccupied parking or airline code - even fewer allowances on acft widths
		if (gateSelected == null && forceRemove && compareIsAccurate)
			return AssignGateByPositionTraffic(aircraft, commonData, moveToGate, generateOutgoingPath, comparePosition, out matchedPhase, forceRemove, justReturnGate, false);

		//if we reach here - no parking could be found for this plane - abort.
		if (gateSelected == null)
		{
			EventLogger.Log("[Parking] " + aircraft.AircraftData.IcaoType + " " + aircraft.FlightPlan.planCallsign + " - no parking spot found", false);
			return null;
		}

		if (gateSelected.IsOccupied)
		{
			if (!forceRemove)
				return null;
			else
			{
				//the player does not get removed as this is the road block / exit change if we want to remove
				if(gateSelected.ParkedAircraft.IsPlayer)
				{
					aircraft.Remove(true);
					return null;
				}
				else
				{
					// The aircraft already parked at this gate is refused rather than having it
					// remove itself.
					if(gateSelected.ParkedAircraft == aircraft) //could happen if located at an airline gate but is assigned to that gate and will not move to a gate with air
						return null;
					
					if (!justReturnGate)
						gateSelected.ParkedAircraft.Remove(true);
				}
			}
		}

		//just checking if the gate is suitable or not and if not we are not ready to make adjustments for those with no real parking - they will be removed if not forced. 
		if (justReturnGate)
			return gateSelected;

		gateSelected.SetParkedAircaft(aircraft);
		aircraft.AircraftData.SetGateOccupied(gateSelected);

		if (moveToGate)
		{
			aircraft.AircraftData.SetHeadingTrue(gateSelected.heading);

			Vector3 headingVector = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);

			//move the aircraft in front of the gate so we can try and fit it
			float aircraftExtraToMove = gateSelected.radius > 50f ? 10f : gateSelected.radius > 15f ? 7f : 4f;

			// Example: with a gate radius of 40, base setback 7 and ParkingOffsetX of 10 (10 ×
			// 0.3048 = 3.048), the move is (40 − 7 − 3.048) × 0.1 ≈ 3.0 along the heading. The
			// result can be negative for small gates, which moves the aircraft backwards.
			aircraftExtraToMove = (gateSelected.radius - aircraftExtraToMove - (aircraft.AircraftData.ParkingOffsetX * 0.3048f)) * 0.1f;

			WorldCoordinate newAircraftLocation = TransformUtilities.InverseTransformCoord(gateSelected.Position + (headingVector * aircraftExtraToMove), commonData.PlayerData);
			aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(newAircraftLocation);
		}

		if (generateOutgoingPath)
		{
            //once assigned we need a runway assigned otherwise generation will not happen
			string useThisRunway = aircraft.FlightPlan.planDepartRunway;

            if (string.IsNullOrEmpty(useThisRunway))
            {
                useThisRunway = aircraft.FlightPlan.planDepartRunway = airport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            }

            if (!string.IsNullOrEmpty(useThisRunway) && generateOutgoingPath)
			{
				airportPathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, useThisRunway, aircraft.AircraftStateFlags.assignedExtendedThreshold);
			}
		}

		aircraft.AircraftStateFlags.forceSplineRegeneration = true;

		return gateSelected;
	}

	private GateDetails TryAssignGateFromCandidates(List<GateDetails> allGates, float upperRange, float lowerRange, float compareDistanceMax, bool airlineCodeMatch, string aircraftAirlineCode, 
		float requiredDistanceRadius, Aircraft aircraft, Vector3 comparePos, bool includeOccupied, GateDetails.GateType? requiredGateType = null)
	{
		// Keeps gates within the radius band and the squared distance, and optionally of the
		// required type.
		var gatesInRejectedRange = allGates.Where(aGate =>
		{
			if (aGate.radius >= lowerRange && aGate.radius <= upperRange)
			{
				if ((aGate.Position - comparePos).sqrMagnitude <= compareDistanceMax)
				{
					if (requiredGateType == null || aGate.gateType == requiredGateType)
						return true;
				}
			}
			return false;
		}).ToList();

		if (airlineCodeMatch)
			gatesInRejectedRange.RemoveAll(aGate => aGate.AllowedAirlineCodes.Count > 0 && !aGate.AllowedAirlineCodes.Contains(aircraftAirlineCode));

		if (gatesInRejectedRange.Count == 0)
			return null;

		//sort by closest (underlying data can be out of order so necessary)
		if (gatesInRejectedRange.Count >= 2)
			gatesInRejectedRange.Sort((g1, g2) => (g1.Position - comparePos).sqrMagnitude.CompareTo((g2.Position - comparePos).sqrMagnitude));

		//cycle through options - only assigned closest that fits the aircraft
		foreach (var anEmptyGate in gatesInRejectedRange.Where(anAiGate => !anAiGate.IsOccupied))
		{
			if (!CheckGateNamingConflict(anEmptyGate))
			{
				var aircraftOverlap = CheckWingOverlap(requiredDistanceRadius, aircraft.AircraftData.TailNumber, aircraft.FlightPlan.planCallsign + "(" + anEmptyGate.GateNameNumberInternal + ")", anEmptyGate.Position);

				// Only skip if the player is the overlapping aircraft and cannot be overridden
				var playerOverlap = aircraftOverlap.Any(anAircraft => anAircraft.IsPlayer);

				if (!playerOverlap)
				{
					//merely to remove the aircraft that overlap so we only have one at this gate - even if not initially the assigned gate
					if (aircraftOverlap.Count > 0)
					{
						//make the traffic move
						if (!aircraft.IsPlayer)
						{
							// Traffic never displaces other parked traffic. It tries the next
							// candidate instead.
							continue; // skip this gate - overlaps with a traffic aircraft that cannot be moved
						}
						else
						{
							//remove the overlapping aircraft - player has precedence
							foreach (var anAircraft in aircraftOverlap)
							{
								// Only the player clears overlapping traffic, and only when the
								// player is not among the overlapping aircraft.
								anAircraft.Remove(true);
							}
						}
					}

					return anEmptyGate;
				}
			}
		}

		//if allowed choose a gate occpuied by a traffic aircraft (double parked aircrfat)
		if (includeOccupied)
		{
			foreach (var anOccupiedGate in gatesInRejectedRange.Where(anAiGate => anAiGate.IsOccupied))
			{
				if (!CheckGateNamingConflict(anOccupiedGate))
				{
					var aircraftOverlap = CheckWingOverlap(requiredDistanceRadius, aircraft.AircraftData.TailNumber, aircraft.FlightPlan.planCallsign + "(" + anOccupiedGate.GateNameNumberInternal + ")", anOccupiedGate.Position);

					// Only skip if the player is the overlapping aircraft and cannot be overridden
					var playerOverlap = aircraftOverlap.Any(anAircraft => anAircraft.IsPlayer);

					if (!playerOverlap)
					{
						//merely to remove the aircraft that overlap so we only have one at this gate - even if not initially the assigned gate
						if (aircraftOverlap.Count > 0)
						{
							//make the traffic move
							if (!aircraft.IsPlayer)
							{
								continue; // skip this gate - overlaps with a traffic aircraft that cannot be moved
							}
							else
							{
								//remove the overlapping aircraft - player has precedence
								foreach (var anAircraft in aircraftOverlap)
								{
									anAircraft.Remove(true);
								}
							}
						}

						return anOccupiedGate;
					}
				}
			}
		}

		return null;
	}

	// Normalises a gate suffix from data sources - "None" and empty are treated as no suffix.
	static string NormalizeGateSuffix(string suffix)
	{
		if (string.IsNullOrEmpty(suffix)) return "";
		string upper = suffix.ToUpperInvariant();
		return upper == "NONE" ? "" : upper;
	}

	//some gates can overlap depending on the naming convention - this checks this for both occupied and empty spaces
	//and checks the compatibility of the wings so we do not have conflicting aircraft.
	private bool CheckGateNamingConflict(GateDetails candidateGate)
	{
		if (candidateGate == null)
			return false;

		int gateNum = candidateGate.gateNumber;
		string suffix = NormalizeGateSuffix(candidateGate.gateSuffix);
		string gateName = candidateGate.gateName;

		// Find all other occupied gates with the same number and name (but different suffix)
		var conflicts = airport.gates
			.Where(g => g.gateNumber == gateNum && g.gateName == gateName && g.IsOccupied && g != candidateGate)
			.ToList();

		// Other gates are compared on both number and name.
		if (conflicts.Count == 0)
			return false;

		// A blank or C occupant blocks every suffix. An L or R occupant blocks blank, C and the
		// same side. Example: with 12L occupied, 12R is allowed but 12 is not.
		bool conflictBlankOrC        = conflicts.Any(g => { var s = NormalizeGateSuffix(g.gateSuffix); return s == "" || s == "C"; });
		bool conflictL               = conflicts.Any(g => NormalizeGateSuffix(g.gateSuffix) == "L");
		bool conflictR               = conflicts.Any(g => NormalizeGateSuffix(g.gateSuffix) == "R");

		// Blank base occupied: all suffixed variants share the same footprint - always conflict
		if (conflictBlankOrC)
			return true;

		// L/R gates occupied: only C and blank are compatible
		if (conflictL || conflictR)
		{
			if (suffix == "" || suffix == "C")
				return true;
			if (suffix == "L" && conflictL)
				return true;
			if (suffix == "R" && conflictR)
				return true;
		}

		return false;
	}



	//does not do a perfect comparision - but it checks the overall footprint of the aircraft in terms of gates that are currently occupoed.
	// The players footprint that is to be assigned that needs to be provided as input.
	// This compares using worldposition of any gates AND OPTIONALLY desired position (as we are always going to compare this for new aircraft moving back to a gate)
	private List<Aircraft> CheckWingOverlap(float requiredDistanceRadiusMeters, string aircraftTailNumber, string logValue, Vector3 gatePositionUU)
	{
		var selectedForOverlapReporting = new List<Aircraft>();

		var conflicts = new System.Collections.Generic.List<string>();

		// Only parked aircraft at this airport are compared. The aircraft being assigned is
		// skipped by its tail number, ignoring case.
		var parkedAircraft = airport.airportInstance.AircraftAtAirport.Where(x => x.AircraftData.IsParked).ToList();

		foreach (var otherAircraft in parkedAircraft)
		{
			// Skip the plane receiving the assignment
			if (string.Equals(otherAircraft.AircraftData.TailNumber, aircraftTailNumber, System.StringComparison.OrdinalIgnoreCase))
				continue;

			// Determine where the other aircraft is parked
			GateDetails gate = otherAircraft.AircraftData.AtGate;
			GateDetails assignedGate = otherAircraft.AircraftStateFlags.assignedGate;

			if (gate?.airportInstance == null && assignedGate?.airportInstance == null)
				continue;

			Vector3 otherGatePos = (gate?.airportInstance != null) ? gate.Position :
									(assignedGate?.airportInstance != null) ? assignedGate.Position :
									default;

			// skip if the other aircraft is the same aircraft or doesn't have a gate
			if (otherGatePos == gatePositionUU)
				continue;

			// Wingspan = one half from each aircraft plus clearance
			float baseWingRadius = 0.1f; // about 30% of a 747-400 wingspan (for half span) - scale to 0 to 1 range
			float otherOccWingspanAdd = otherAircraft.AircraftData.ParkingRadius * baseWingRadius;
			float airInvestWingspanAdd = requiredDistanceRadiusMeters * baseWingRadius;
			float clearanceAdd = 0 * baseWingRadius;

			// The minimum separation is 10% of each aircraft's parking radius. Example: radii of
			// 30 and 20 give 5, so an aircraft 5 or less away counts as overlapping.
			float combinedMinDist = otherOccWingspanAdd + airInvestWingspanAdd + clearanceAdd;
			var otherAircraftSqrDistance = (otherGatePos - gatePositionUU).sqrMagnitude;
			float combinedSqrDist = combinedMinDist * combinedMinDist;

			if (otherAircraftSqrDistance <= combinedSqrDist)
			{
				selectedForOverlapReporting.Add(otherAircraft);
				string gateName = gate?.airportInstance != null ? gate.GateNameNumberInternal :
								  assignedGate?.airportInstance != null ? assignedGate.GateNameNumberInternal : null;
				conflicts.Add(otherAircraft.FlightPlan.planCallsign + " (" + gateName + ")");
			}
		}

		if (conflicts.Count > 0)
		{
			EventLogger.Log("[WingOverlap] " + logValue + " conflicts with: " + string.Join(", ", conflicts), false);
		}

		return selectedForOverlapReporting;
	}

	public GateDetails ReturnRandomGate(HashSet<GateDetails.GateType> queryGateTypes, bool checkIfEmpty)
	{
		List<GateDetails> useGates = new List<GateDetails>();

		foreach (var gate in airport.gates)
		{
			// Gates with a radius under 2 are skipped as degenerate.
			if (queryGateTypes.Contains(gate.gateType) && gate.radius >= 2)
			{
				if (checkIfEmpty && ReturnGateOccupied(gate.GateNameNumberInternal))
					continue;
				else
					useGates.Add(gate);
			}
		}

		if (useGates.Count == 0)
		{
			if (airport.gates.Count == 0)
			{
				return null;
			}
			else
				return airport.gates[UnityEngine.Random.Range(0, airport.gates.Count)];
		}
		else
		{
			int index = UnityEngine.Random.Range(0, useGates.Count);
			return useGates[index];
		}
	}

	public void LoadParkingDataPlayer(PlayerData playerData, bool forDestination = true)
	{
		//so calling code doesn't wait until its finished
		StartCoroutine(LoadParkingDataPlayerAsync(playerData, forDestination));
	}

	public IEnumerator AwaitLoadParkingDataPlayer(PlayerData playerData, bool forDestination = true)
	{
		yield return StartCoroutine(LoadParkingDataPlayerAsync(playerData, forDestination));
	}

	public static string ParkingServiceUrl = "https://parking.example/ds/api/v2/parking";

	private IEnumerator LoadParkingDataPlayerAsync(PlayerData playerData, bool forDestination = true)
	{
		string sessionId = sessionAsset.SessionId;

		string localIcao = forDestination ? playerData.playerAircraft.FlightPlan.planDepartureIcao : playerData.playerAircraft.FlightPlan.planDestinationIcao;
		string remoteIcao = forDestination ? playerData.playerAircraft.FlightPlan.planDestinationIcao : playerData.playerAircraft.FlightPlan.planDepartureIcao;

		//build the json payload
		StringBuilder highLevel = new StringBuilder("{\"session_id\":\"" + sessionId + "\"");
		highLevel.Append(",\"operator\":\"" + playerData.playerAircraft.FlightPlan.planAirlineIcao + "\"");
		highLevel.Append(",\"registration\":\"" + playerData.playerAircraft.AircraftData.TailNumber + "\"");
		highLevel.Append(",\"type\":\"" + playerData.playerAircraft.AircraftData.IcaoType + "\"");
		highLevel.Append(",\"orig_icao\":\"" + localIcao + "\"");
		highLevel.Append(",\"dest_icao\":\"" + remoteIcao + "\"");
		highLevel.Append(",\"day_num\":" + playerData.simDayOfWeekNum);
		highLevel.Append("}");

		string url = ParkingServiceUrl;

		// Create the request with POST method, etc
		UnityWebRequest request = UnityWebRequest.Post(url, highLevel.ToString(), "application/json");

		// Start the request
		var operation = request.SendWebRequest();

		// Wait until the request completes
		while (!operation.isDone)
		{
			// Yield once per frame until the request finishes, so the caller's frame is never
			// blocked.
			yield return null;
		}

		// Check for errors
		if (request.result == UnityWebRequest.Result.Success)
		{
			// The whole response is deserialised as a list of objects that hold latitude/longitude
			// strings. The strings are parsed below, so one bad row is counted as invalid instead
			// of failing the whole batch.
			var data = JsonConvert.DeserializeObject<List<TempParkingPosition>>(request.downloadHandler.text);

			WorldCoordinate planeAirportLocation = airport.WorldCoord;

			// Light validation + de-dup. We keep all legal candidates (the cascade in AssignGateByPositionTraffic picks the best-fitting one per spawn),
			// rather than pre-cutting to a few by distance in worldposition-space (which doesn't actually reflect distance to a parking spot).
			var seenRealWorld = new HashSet<(double, double)>();
			// Assigning a fresh list and clearing the classified flag together makes the next
			// player assignment rank the new options again.
			playerDestinationParkingOptions = new List<WorldCoordinate>();
			playerDestinationParkingOptionsClassified = false;
			int droppedInvalid = 0, droppedFarFromAirport = 0, droppedDuplicate = 0;
			foreach (var aPosition in data)
			{
				if (!double.TryParse(aPosition.DestLat, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) || !double.TryParse(aPosition.DestLon, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
				{
					droppedInvalid++;
					continue;
				}
				// Exactly (0,0) is treated as a missing position and dropped; other values outside
				// the valid latitude/longitude ranges are dropped too.
				if ((lat == 0 && lon == 0) || lat < -90 || lat > 90 || lon < -180 || lon > 180)
				{
					droppedInvalid++;
					continue;
				}

				var candidate = new WorldCoordinate(lat, lon);

				// Server retains rows whose orig_icao/dest_icao match either the departure or arrival leg, so on an arrival preload we can get gates from the
				// departure airport. Drop anything that isn't within ~6nm of this airport.
				double kmFromHere = TransformUtilities.WorldCoordDistanceKilometers(candidate, planeAirportLocation);
				// Candidates more than 11 km from this airport are dropped, because the server can
				// return rows for the other leg of the flight.
				if (kmFromHere > 11.0)
				{
					droppedFarFromAirport++;
					continue;
				}

				// Duplicates are matched only on the exact parsed latitude/longitude pair. Two
				// positions a hair apart are both kept.
				if (!seenRealWorld.Add((lat, lon)))
				{
					droppedDuplicate++;
					continue;
				}

				playerDestinationParkingOptions.Add(candidate);
			}

			EventLogger.Log(string.Format("[Parking] {0}: {1} raw, {2} kept (dropped {3} wrong-airport, {4} duplicate, {5} invalid)",
				airport.icaoId, data.Count, playerDestinationParkingOptions.Count, droppedFarFromAirport, droppedDuplicate, droppedInvalid), false);

			if (playerDestinationParkingOptions.Count == 0)
			{
				EventLogger.Log("No real world parking could be found for player at : " + airport.icaoId, false);
			}

			yield return null;
		}
		else
		{
			EventLogger.Log("Could not load parking data", false);
		}
	}

	struct TempParkingPosition
	{
		public string DestLat;
		public string DestLon;
	}

	public List<string> existsAirlineGateMapping = new List<string>();
}
