/*
 * Keeps a capped set of billboard text labels in a Helix viewport, chosen from candidates returned
 * by a callback. Each camera change restarts a 200 ms timer, so a burst of moves leads to one
 * Refresh after the moves stop. Refresh calls the provider again only when the candidates are
 * marked dirty; otherwise it reuses the cached list once the camera has moved far enough. The
 * overload ranks candidates by priority and then by distance to the camera, keeps the top
 * MaxActiveLabels, and reuses label visuals by key. Released labels go into a pool and leave the
 * viewport, and inViewport tracks viewport membership so adds and removes are never doubled.
 */
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace vCalc.Managers;

public class LabelManager
{
    public const int DefaultMaxActiveLabels = 4000;

    public int MaxActiveLabels { get; set; } = DefaultMaxActiveLabels;

    public int ActiveLabelCount => activeLabels.Count;

    public int PooledLabelCount => pooledLabels.Count;

    public int CandidateCount { get; private set; }

    /// <summary>
    /// This is compared against a squared distance, so the camera must move at least 0.1 units
    /// (0.1² = 0.01) for movement alone to trigger a refresh.
    /// </summary>
    private const double CameraThresholdSquared = 0.01;

    private readonly HelixViewport3D mainView;
    private readonly Dictionary<string, BillboardTextVisual3D> activeLabels = new();
    private readonly Queue<BillboardTextVisual3D> pooledLabels = new();
    /// <summary>
    /// Holds the labels currently in mainView.Children. Every add and remove goes through this set,
    /// so a label is never added twice or removed when absent.
    /// </summary>
    private readonly HashSet<BillboardTextVisual3D> inViewport = new();
    private readonly DispatcherTimer refreshTimer = new();

    private Func<IEnumerable<LabelCandidate>>? candidateProvider;
    private List<LabelCandidate>? cachedCandidates;
    private bool candidatesDirty = true;
    private Point3D lastCameraPosition;
    /// <summary>
    /// Kept across refreshes so that sorting and key selection reuse the same collections.
    /// </summary>
    private List<LabelCandidate> sortBuffer = new();
    private HashSet<string> selectedKeysBuffer = new();

    public LabelManager(HelixViewport3D mainView)
    {
        this.mainView = mainView;

        refreshTimer.Interval = TimeSpan.FromMilliseconds(200);
        refreshTimer.Tick += RefreshTimer_Tick;
        this.mainView.CameraChanged += MainView_CameraChanged;
    }

    public void SetCandidateProvider(Func<IEnumerable<LabelCandidate>> candidateProvider)
    {
        this.candidateProvider = candidateProvider;
        InvalidateCandidates();
    }

    public void InvalidateCandidates()
    {
        candidatesDirty = true;
    }

    public void RequestRefresh()
    {
        // Stopping and then starting restarts the interval, so the tick comes 200 ms after the
        // last request.
        refreshTimer.Stop();
        refreshTimer.Start();
    }

    public void Refresh()
    {
        if (candidateProvider == null)
            return;

        Point3D currentCameraPosition = GetCameraPosition();
        // lastCameraPosition starts at the origin, so the first refresh measures the camera's
        // distance from (0,0,0).
        double cameraDelta = (currentCameraPosition - lastCameraPosition).LengthSquared;

        // Only recompute candidates when forced dirty OR camera moved > threshold
        if (candidatesDirty || cameraDelta >= CameraThresholdSquared)
        {
            if (candidatesDirty)
            {
                // Null entries and entries with blank Text or Key are dropped. If the provider
                // returns null, the cache becomes null and the overload clears every active label.
                cachedCandidates = candidateProvider()?
                    .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Text) && !string.IsNullOrWhiteSpace(c.Key))
                    .ToList();
                candidatesDirty = false;
            }
            // The ranking reads this stored position, so it is updated before the overload runs.
            lastCameraPosition = currentCameraPosition;
            Refresh(cachedCandidates);
        }
    }

    public void Refresh(IEnumerable<LabelCandidate>? candidates)
    {
        if (candidates == null)
        {
            ClearActive();
            CandidateCount = 0;
            return;
        }

        Point3D cameraPosition = lastCameraPosition;

        sortBuffer.Clear();
        sortBuffer.AddRange(candidates);
        CandidateCount = sortBuffer.Count;
        // Higher Priority comes first, and ties go to the label nearer the camera. For example,
        // with priorities 2, 1, 1 at squared distances 9, 4, 1, the order is the priority-2 label,
        // then the one at 1, then the one at 4.
        sortBuffer.Sort((a, b) =>
        {
            int priorityCompare = b.Priority.CompareTo(a.Priority);
            if (priorityCompare != 0)
                return priorityCompare;

            return a.DistanceSquared(cameraPosition).CompareTo(b.DistanceSquared(cameraPosition));
        });

        // With 5000 candidates and the default cap of 4000, only the first 4000 in sorted order
        // are shown.
        int desiredCount = Math.Min(sortBuffer.Count, MaxActiveLabels);
        selectedKeysBuffer.Clear();

        for (int i = 0; i < desiredCount; i++)
        {
            selectedKeysBuffer.Add(sortBuffer[i].Key);
        }

        // The keys are copied with ToList because ReleaseLabel removes entries from activeLabels
        // during the loop.
        foreach (string activeKey in activeLabels.Keys.ToList())
        {
            if (!selectedKeysBuffer.Contains(activeKey))
                ReleaseLabel(activeKey);
        }

        // Each kept label, new or reused, has its text, position and size rewritten, so a label
        // follows its node. Candidates that share a Key share one visual, and the later one in
        // sorted order sets its values.
        for (int i = 0; i < desiredCount; i++)
        {
            LabelCandidate candidate = sortBuffer[i];
            BillboardTextVisual3D label = GetOrCreateLabel(candidate.Key);
            label.Text = candidate.Text;
            label.Position = candidate.Position;
            label.FontSize = candidate.FontSize;
            label.FontWeight = System.Windows.FontWeights.Bold;
        }
    }

    /// <summary>
    /// Beyond ClearActive, this empties the pool and takes any pooled label still in the viewport
    /// out of it. It also marks the candidates dirty so the next Refresh calls the provider again.
    /// </summary>
    public void Clear()
    {
        ClearActive();

        while (pooledLabels.Count > 0)
        {
            BillboardTextVisual3D label = pooledLabels.Dequeue();
            if (inViewport.Remove(label))
                mainView.Children.Remove(label);
        }

        CandidateCount = 0;
        cachedCandidates = null;
        candidatesDirty = true;
    }

    public void Dispose()
    {
        // The timer and the camera handler are unhooked before clearing, so later ticks and camera
        // changes no longer call Refresh.
        refreshTimer.Stop();
        refreshTimer.Tick -= RefreshTimer_Tick;
        mainView.CameraChanged -= MainView_CameraChanged;
        Clear();
    }

    private void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        // The timer stops itself, so each burst of requests leads to a single Refresh.
        refreshTimer.Stop();
        Refresh();
    }

    private void MainView_CameraChanged(object? sender, System.Windows.RoutedEventArgs e)
    {
        RequestRefresh();
    }

    private Point3D GetCameraPosition()
    {
        var camera = mainView.Camera;
        // With no camera, the origin is used as the camera position.
        return camera != null ? camera.Position : new Point3D();
    }

    private BillboardTextVisual3D GetOrCreateLabel(string key)
    {
        if (activeLabels.TryGetValue(key, out BillboardTextVisual3D? label))
            return label;

        // A pooled visual is reused when one exists; otherwise a new one is created.
        label = pooledLabels.Count > 0
            ? pooledLabels.Dequeue()
            : new BillboardTextVisual3D();

        activeLabels[key] = label;

        if (inViewport.Add(label))
            mainView.Children.Add(label);

        return label;
    }

    private void ReleaseLabel(string key)
    {
        if (!activeLabels.TryGetValue(key, out BillboardTextVisual3D? label))
            return;

        activeLabels.Remove(key);
        // The text is blanked before pooling, so the reused visual carries no old text until a new
        // candidate sets it.
        label.Text = "";

        if (inViewport.Remove(label))
            mainView.Children.Remove(label);

        pooledLabels.Enqueue(label);
    }

    private void ClearActive()
    {
        foreach (string key in activeLabels.Keys.ToList())
        {
            ReleaseLabel(key);
        }
    }
}

/// <summary>
/// Describes one requested label. Key ties it to the same visual across refreshes, which lets
/// LabelManager update that visual in place.
/// </summary>
public class LabelCandidate
{
    public string Key { get; set; }
    public string Text { get; set; }
    public Point3D Position { get; set; }
    public int Priority { get; set; }
    public int FontSize { get; set; }
    /// <summary>
    /// Squared distance from this label to a point.
    /// </summary>
    /// <param name="point">Point to measure against.</param>
    /// <returns>Squared 3D distance.</returns>
    public double DistanceSquared(Point3D point)
    {
        double dx = Position.X - point.X;
        double dy = Position.Y - point.Y;
        double dz = Position.Z - point.Z;
        // The square root is skipped, which keeps the same ordering for the distance tie-break.
        return dx * dx + dy * dy + dz * dz;
    }
}
