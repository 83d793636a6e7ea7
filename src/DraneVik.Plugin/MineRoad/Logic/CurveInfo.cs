namespace DraneVik.Plugin.Features.MineRoad.Logic {
    /// <summary>
    /// Метаданные одного угла поворота в плане — параметры круговой
    /// кривой (и сопряжённых переходных участков, если задано Spiral).
    /// </summary>
    /// <param name="Vertex">Номер вершины.</param>
    /// <param name="Name">Условное имя (<c>"1"</c>, <c>"11Л"</c> и т. п.).</param>
    /// <param name="X">Координаты вершины.</param>
    /// <param name="AlphaDeg">Угол поворота в градусах; знак: + = Лево, − = Право.</param>
    /// <param name="Radius">Фактический радиус круговой кривой. Равен заданному, если Reduced = false.</param>
    /// <param name="T">Tangent length.</param>
    /// <param name="K">Длина кривой. С переходными = CircleLength + 2·Spiral.</param>
    /// <param name="P">External distance.</param>
    /// <param name="D">Degree of curvature.</param>
    /// <param name="StationTd">Station начала кривой.</param>
    /// <param name="StationP">Station вершины.</param>
    /// <param name="StationTc">Station конца кривой.</param>
    /// <param name="StationVertex">Station точки кривой, соответствующей вершине.</param>
    /// <param name="RequestedRadius">Заданный радиус — то, что человек ввёл.</param>
    /// <param name="Spiral">Длина каждого из двух переходных участков; 0 — без переходных.</param>
    /// <param name="Shift">Сдвиг круговой кривой при переходных участках; 0 при Spiral = 0.</param>
    /// <param name="Xk">Длина параболы в X-проекции; 0 — без параболы.</param>
    public sealed record CurveInfo(
        int Vertex,
        string Name,
        double X,
        double Y,
        double AlphaDeg,
        double Radius,
        double T,
        double K,
        double P,
        double D,
        double StationTd,
        double StationP,
        double StationTc,
        double StationVertex,
        double RequestedRadius,
        double Spiral = 0.0,
        double Shift = 0.0,
        double Xk = 0.0
    ) {
        /// <summary>Поворот в лево (Alpha &gt; 0). Полезно для рендера знака StationVertex.</summary>
        public bool Left => AlphaDeg > 0.0;

        /// <summary>Фактический радиус меньше заданного.</summary>
        public bool Reduced => RequestedRadius - Radius > 1e-6;

        /// <summary>В кривую включены два переходных участка.</summary>
        public bool HasSpiral => Spiral > 0.0;

        /// <summary>Station конца входного переходного (начало круговой). SС = StationTd + Spiral.</summary>
        public double StationSc => StationTd + Spiral;
        /// <summary>Station начала выходного переходного (конец круговой). CS = StationTc − Spiral.</summary>
        public double StationCs => StationTc - Spiral;
        /// <summary>Длина чисто круговой части (без переходных): CC = K − 2·Spiral.</summary>
        public double CircleLength => K - 2.0 * Spiral;
        /// <summary>Параметр спирали: A = √(R·Spiral).</summary>
        public double A => System.Math.Sqrt(Radius * Spiral);
        /// <summary>Угол в конце переходного в градусах: τ = Spiral / (2·R) в радианах, переведённый в
        /// градусы (умножить на 180/π). 0 при нулевом радиусе.</summary>
        public double TauDeg => Radius > 0.0 ? Spiral / (2.0 * Radius) * 180.0 / System.Math.PI : 0.0;

    }
}
