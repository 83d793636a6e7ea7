/*
 * Records which adaptive placement points sit on edges of the given pipes, clears those references
 * so the pipes can be cut, and later rehosts each point on whichever resulting pipe contains its
 * original position. CaptureAndDetach must run first, RegisterSplit must be called for each pipe a
 * cut creates from a captured pipe, and Restore runs last to reattach, regenerate and verify. A
 * host is found from the point's PointOnEdge reference, or, when that read fails with "No curve",
 * from the pipes' dependent elements plus containment on their centerlines. Failures surface as
 * InvalidOperationException carrying the point's description, except RegenerationFailedException,
 * which passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FenmeRia;

/// <summary>
/// Captures pipe-located adaptive placement points before a pipe cut, detaches
/// them, and restores their references and exact instance positions afterward.
/// The host must be provably preserved; otherwise the cut is canceled with an
/// error instead of deleting or orphaning a hanger silently.
/// </summary>
public sealed class PipeHostedPointContext
{
	/// <summary>
	/// Shared tolerance for centerline containment and for transform comparison; a point 0.0000005
	/// off a line still counts as lying on it.
	/// </summary>
	private const double Tolerance = 1e-6;

	/// <summary>
	/// CoordinateSystem is filled only for hangers with at least one pipe-hosted point, and
	/// Description prefixes every error raised for the point.
	/// </summary>
	private sealed class PointState
	{
		public ElementId InstanceId;
		public ElementId PointId;
		public Transform CoordinateSystem;
		public string Description;

		public InvalidOperationException Failure(string message, Exception inner = null)
		{
			return new InvalidOperationException(Description + ": " + message, inner);
		}
	}

	/// <summary>
	/// TargetPipeId stays null until RestorePoint picks a pipe, and the final check in Restore
	/// compares the point's new reference against it.
	/// </summary>
	private sealed class HostedPoint
	{
		public PointState State;
		public ElementId OriginalPipeId;
		public ElementId TargetPipeId;
	}

	private readonly Document document;
	/// <summary>
	/// Maps every known pipe, whether captured or created by a split, to its captured root;
	/// captured pipes map to themselves.
	/// </summary>
	private readonly Dictionary<ElementId, ElementId> originalByPipe = [];
	/// <summary>
	/// Keyed only by captured pipes; each list starts with the pipe itself, so RestorePoint also
	/// tries the uncut original.
	/// </summary>
	private readonly Dictionary<ElementId, List<ElementId>> descendants = [];
	/// <summary>
	/// Built on the first FindOriginalHost call and reused for every later point, while all
	/// references are still intact.
	/// </summary>
	private Dictionary<ElementId, HashSet<ElementId>> originalDependencies;
	private Dictionary<ElementId, Line> originalCenterlines;
	private readonly List<HostedPoint> hostedPoints = [];
	private readonly List<PointState> placementPoints = [];

	/// <summary>
	/// Repeated pipe ids are skipped so that the later Add calls cannot throw.
	/// </summary>
	private PipeHostedPointContext(Document document, IEnumerable<ElementId> pipeIds)
	{
		this.document = document;
		foreach (ElementId pipeId in pipeIds)
		{
			if (!originalByPipe.ContainsKey(pipeId))
			{
				originalByPipe.Add(pipeId, pipeId);
				descendants.Add(pipeId, [pipeId]);
			}
		}
	}

	/// <summary>Captures hosted points for the given pipes, then breaks their references.</summary>
	public static PipeHostedPointContext CaptureAndDetach(Document document, IEnumerable<Pipe> pipes)
	{
		var context = new PipeHostedPointContext(document, pipes.Select(pipe => pipe.Id));
		// Capture scans the whole model before any reference is cleared, so dependency data still
		// reflects the untouched pipes.
		context.Capture();
		foreach (HostedPoint savedPoint in context.hostedPoints)
		{
			try
			{
				((ReferencePoint)document.GetElement(savedPoint.State.PointId)).SetPointElementReference(null);
			}
			catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
			{
				// Regeneration failures keep Revit's own exception; any other failure is wrapped
				// with the point's description.
				throw;
			}
			catch (Exception e)
			{
				throw savedPoint.State.Failure("Unable to detach the pipe host. The cut was canceled.", e);
			}
		}
		return context;
	}

	private void Capture()
	{
		// Every adaptive component instance in the document is scanned, not just those near the
		// given pipes.
		foreach (FamilyInstance instance in new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType())
		{
			if (!AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(instance))
			{
				continue;
			}

			var instanceStates = new List<PointState>();
			// Count before this instance, so the check after the loop knows whether it added any
			// hosted point.
			int capturedCount = hostedPoints.Count;
			foreach (ElementId pointId in AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance))
			{
				if (document.GetElement(pointId) is not ReferencePoint point)
				{
					continue;
				}

				var state = new PointState { InstanceId = instance.Id, PointId = pointId,
					Description = "Hanger " + GetElementId.getElementId(instance.Id) + ", placement point " + GetElementId.getElementId(pointId) };
				instanceStates.Add(state);
				try
				{
					// Reading the reference can fail with "No curve"; the dependency graph
					// below is used instead of abandoning capture.
					ElementId hostId;
					// Passing the method group lets TryReadPointReference catch only the "No
					// curve" failure.
					if (TryReadPointReference(point.GetPointElementReference, out PointElementReference reference))
					{
						if (reference is not PointOnEdge pointOnEdge)
						{
							// References to non-pipe/non-original hosts remain Revit's concern.
							continue;
						}

						Reference edgeReference = pointOnEdge.GetEdgeReference();
						// The property pattern acts as a null check.
						if (edgeReference is not { })
						{
							continue;
						}
						// Only edges of captured pipes matter; references to any other element are
						// left as they are.
						if (!descendants.ContainsKey(edgeReference.ElementId))
						{
							continue;
						}

						hostId = edgeReference.ElementId;
						var originalPipe = (Pipe)document.GetElement(hostId);
						GeometryObject referenceCurve = originalPipe.GetGeometryObjectFromReference(edgeReference);
						if (referenceCurve is null)
						{
							throw new InvalidOperationException("Unable to resolve the pipe hosting reference.");
						}
						var pipeCurve = originalPipe.Location as LocationCurve;
						// An edge that matches the pipe's location line in either direction
						// passes; any other edge of the pipe is skipped.
						if (pipeCurve is null || !PipeUtils.IsSameCenterline(pipeCurve.Curve as Line, referenceCurve as Line))
						{
							continue;
						}
					}
					else
					{
						// A pipe whose dependents include the point, plus exact containment on
						// its centerline, still identifies the host; ambiguity is a capture error.
						hostId = FindOriginalHost(instance.Id, pointId, point.Position);
						if (hostId is null)
						{
							continue;
						}
					}
					// The original pipe id is appended so later errors name the pipe the hanger
					// came from.
					state.Description += ", original pipe " + GetElementId.getElementId(hostId);
					hostedPoints.Add(new HostedPoint { State = state, OriginalPipeId = hostId });
				}
				catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
				{
					throw;
				}
				catch (Exception e)
				{
					// Any other failure cancels the whole capture, with the inner message kept in
					// the text.
					throw state.Failure("Unable to identify the pipe host. The cut was canceled. " + e.Message, e);
				}
			}

			// Coordinate systems are stored for all placement points of the hanger, hosted or not,
			// so Restore can check that the whole hanger kept its placement.
			if (hostedPoints.Count > capturedCount)
			{
				foreach (PointState state in instanceStates)
				{
					state.CoordinateSystem = ((ReferencePoint)document.GetElement(state.PointId)).GetCoordinateSystem();
				}
				placementPoints.AddRange(instanceStates);
			}
		}
	}

	// Revit reports an unreadable curve reference as an InternalException with the message
	// "No curve"; only that case is treated as unreadable.
	private static bool TryReadPointReference(Func<PointElementReference> readReference, out PointElementReference reference)
	{
		try
		{
			reference = readReference();
			return true;
		}
		catch (Autodesk.Revit.Exceptions.InternalException e) when (e.Message == "No curve")
		{
			reference = null;
			return false;
		}
	}

	private ElementId FindOriginalHost(ElementId instanceId, ElementId pointId, XYZ position)
	{
		// Lazily fills both caches from the captured pipes; a pipe whose location is not a line
		// caches null, which TryGetDistance treats as containing nothing.
		if (originalDependencies is null)
		{
			originalDependencies = [];
			originalCenterlines = [];
			foreach (ElementId pipeId in descendants.Keys)
			{
				var pipe = (Pipe)document.GetElement(pipeId);
				originalDependencies.Add(pipeId, [.. GetElementId.getDependentElements(pipe)]);
				originalCenterlines.Add(pipeId, (pipe.Location as LocationCurve)?.Curve as Line);
			}
		}

		// Without Element.GetDependentElements the host of a point lying on an original
		// centerline cannot be resolved, so the cut is blocked rather than guessed.
		if (typeof(Element).GetMethod("GetDependentElements") is null)
		{
			// If a captured centerline contains the position the host cannot be ruled out, so the
			// cut is refused; a position on no centerline is treated as not pipe-hosted.
			if (originalCenterlines.Values.Any(line => TryGetDistance(line, position, out _)))
			{
				throw new InvalidOperationException("This Revit version cannot resolve the point's curve host.");
			}
			return null;
		}

		return FindHostFromDependencies(instanceId, pointId, position, originalDependencies, originalCenterlines);
	}

	private static ElementId FindHostFromDependencies(ElementId instanceId, ElementId pointId, XYZ position, Dictionary<ElementId, HashSet<ElementId>> dependencies, Dictionary<ElementId, Line> centerlines)
	{
		// Pipes whose dependents include the point itself are preferred over pipes that only list
		// the hanger instance.
		var matches = dependencies.Where(pair => pair.Value.Contains(pointId)).Select(pair => pair.Key).ToList();
		bool hasPointDependency = matches.Count > 0;
		if (!hasPointDependency)
		{
			// No pipe depends on the point itself; fall back to the hanger instance.
			matches = dependencies.Where(pair => pair.Value.Contains(instanceId)).Select(pair => pair.Key).ToList();
		}
		// Example: the point depends on pipes A and B but only A's centerline contains it, so A is
		// returned.
		matches = [.. matches.Where(id => TryGetDistance(centerlines[id], position, out _))];
		if (matches.Count > 1)
		{
			throw new InvalidOperationException("The adaptive point depends on multiple pipes at this position; its host is ambiguous.");
		}
		// When matches came from the instance fallback, an empty list yields null from
		// FirstOrDefault, meaning the point is not pipe-hosted.
		if (matches.Count == 0 && hasPointDependency)
		{
			throw new InvalidOperationException("The adaptive point is outside its dependent pipe's centerline.");
		}
		return matches.FirstOrDefault();
	}

	/// <summary>Registers a pipe created by splitting a captured pipe.</summary>
	public void RegisterSplit(ElementId sourcePipeId, ElementId newPipeId)
	{
		// A source that is itself a split product resolves to its root, so chains share one list:
		// A split into B, then B into C, gives C→A and descendants[A] = [A, B, C].
		if (!originalByPipe.TryGetValue(sourcePipeId, out ElementId originalId))
		{
			throw new InvalidOperationException("The split pipe was not captured before modification.");
		}
		if (newPipeId is null || newPipeId.Equals(ElementId.InvalidElementId))
		{
			throw new InvalidOperationException("Revit did not create a pipe at the requested cut.");
		}
		// Dictionary.Add throws if the new pipe was already registered.
		originalByPipe.Add(newPipeId, originalId);
		descendants[originalId].Add(newPipeId);
	}

	/// <summary>Reattaches captured points to the pipes containing their original positions and verifies the result.</summary>
	public void Restore()
	{
		if (hostedPoints.Count == 0)
		{
			return;
		}

		// Regenerating first makes the cut pipes' locations current before the containment tests.
		document.Regenerate();
		// Referenceable centerlines are cached across all points, because several hangers often
		// share one pipe.
		var centerlines = new Dictionary<ElementId, Line>();
		foreach (HostedPoint savedPoint in hostedPoints)
		{
			try
			{
				RestorePoint(savedPoint, centerlines);
			}
			catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw savedPoint.State.Failure("Unable to restore the pipe host. The cut was canceled. " + e.Message, e);
			}
		}
		// A second regeneration applies the new references before the placements are compared.
		document.Regenerate();
		// Includes placement points that were never pipe-hosted, since a rehosted point can move
		// the rest of its hanger.
		foreach (PointState point in placementPoints)
		{
			// Every placement point of an affected hanger must keep its exact placement.
			if (document.GetElement(point.PointId) is not ReferencePoint referencePoint ||
				!SamePlacement(point.CoordinateSystem, referencePoint.GetCoordinateSystem()))
			{
				throw point.Failure("The hanger's position or orientation changed. The cut was canceled.");
			}
		}
		foreach (HostedPoint savedPoint in hostedPoints)
		{
			// Check the reference when it is readable; otherwise fall back to the dependency graph.
			bool matched;
			if (TryReadPointReference(((ReferencePoint)document.GetElement(savedPoint.State.PointId)).GetPointElementReference, out PointElementReference reference))
			{
				// Success requires an edge reference owned by the pipe RestorePoint chose, not
				// just any descendant.
				matched = reference is PointOnEdge pointOnEdge && pointOnEdge.GetEdgeReference().ElementId.Equals(savedPoint.TargetPipeId);
			}
			else
			{
				ICollection<ElementId> targetDependencies = GetElementId.getDependentElements(document.GetElement(savedPoint.TargetPipeId));
				// Either the point or its hanger appearing among the target's dependents counts as
				// still hosted.
				matched = targetDependencies.Contains(savedPoint.State.PointId) || targetDependencies.Contains(savedPoint.State.InstanceId);
			}
			if (!matched)
			{
				throw savedPoint.State.Failure("The hanger did not retain its restored pipe host. The cut was canceled.");
			}
		}
	}

	private void RestorePoint(HostedPoint saved, Dictionary<ElementId, Line> centerlines)
	{
		// The captured transform origin is the exact position the point had before the cut.
		XYZ position = saved.State.CoordinateSystem.Origin;
		// The original pipe is tried first, then the other pieces by ascending id, and the first
		// that contains the position wins; a point on the shared end of two pieces goes to the
		// earlier one.
		foreach (ElementId pipeId in descendants[saved.OriginalPipeId].OrderBy(id => id.Equals(saved.OriginalPipeId) ? 0 : 1).ThenBy(id => GetElementId.getElementId(id)))
		{
			// The location line is checked before the geometry lookup, so pieces that cannot
			// contain the point cost no geometry extraction.
			if (document.GetElement(pipeId) is not Pipe pipe || pipe.Location is not LocationCurve location || !TryGetDistance(location.Curve as Line, position, out _))
			{
				continue;
			}

			if (!centerlines.TryGetValue(pipeId, out Line centerline))
			{
				// The referenceable centerline is resolved once per pipe.
				centerline = PipeUtils.GetReferenceCenterline(pipe);
				centerlines.Add(pipeId, centerline);
			}
			if (centerline is null)
			{
				throw new InvalidOperationException("The resulting pipe has no referenceable centerline in the active view or model geometry.");
			}
			if (!TryGetDistance(centerline, position, out double parameter))
			{
				throw new InvalidOperationException("The referenceable centerline does not contain the original hanger position.");
			}
			if (document.GetElement(saved.State.PointId) is not ReferencePoint point)
			{
				throw new InvalidOperationException("The adaptive placement point no longer exists.");
			}
			// The parameter is the distance from the start of the referenceable line, so 3.5
			// places the point 3.5 units along it.
			var pointLocation = new PointLocationOnCurve(PointOnCurveMeasurementType.SegmentLength, parameter, PointOnCurveMeasureFrom.Beginning);
			point.SetPointElementReference(document.Application.Create.NewPointOnEdge(centerline.Reference, pointLocation));
			// The saved transform is reapplied after rehosting, so orientation is carried over as
			// well as position; Restore checks both.
			point.SetCoordinateSystem(saved.State.CoordinateSystem);
			saved.TargetPipeId = pipeId;
			return;
		}
		throw new InvalidOperationException("No descendant pipe contains the original hanger position (possibly inside a coupling gap).");
	}

	/// <summary>Non-cutting closed-parameter containment, including exact ends.</summary>
	private static bool TryGetDistance(Line line, XYZ position, out double distance)
	{
		// Distance is 0 whenever the method returns false.
		distance = 0;
		if (line is null || !line.IsBound)
		{
			return false;
		}
		XYZ origin = line.GetEndPoint(0);
		XYZ offset = position.Subtract(origin);
		// Because Direction is a unit vector, the dot product is the signed distance of the
		// projection from the start point.
		distance = offset.DotProduct(line.Direction);
		double length = line.Length;
		// Example: on a line of length 10, a projection at 10.0000005 is accepted and clamped to
		// 10, while one at 10.01 is rejected.
		if (distance < -Tolerance || distance > length + Tolerance)
		{
			return false;
		}
		distance = Math.Max(0, Math.Min(length, distance));
		XYZ projected = origin.Add(line.Direction.Multiply(distance));
		// The perpendicular gap to the clamped foot must also be within tolerance.
		return position.DistanceTo(projected) <= Tolerance;
	}

	private static bool SamePlacement(Transform expected, Transform actual)
	{
		// Origin and all three basis vectors must each agree within tolerance, so both position
		// and orientation are checked.
		return expected.Origin.DistanceTo(actual.Origin) <= Tolerance &&
			expected.BasisX.DistanceTo(actual.BasisX) <= Tolerance &&
			expected.BasisY.DistanceTo(actual.BasisY) <= Tolerance &&
			expected.BasisZ.DistanceTo(actual.BasisZ) <= Tolerance;
	}
}
