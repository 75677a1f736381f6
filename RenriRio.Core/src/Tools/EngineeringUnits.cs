/*
 * Converts engineering quantities between units and computes pricing, piping, duct, electrical,
 * HVAC and labour figures. EngineeringUnits builds its unit table once, giving each unit a
 * category, a scale and an offset to a common base, and Convert passes every value through that
 * base. NormalizeNumber rewrites typed text into invariant-culture form before TryParse reads it,
 * and Format renders results. MepCalculations checks inputs with two guard helpers, then applies
 * closed-form formulas; Rate hands its cost to Price.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenriRio.Core.Tools;
public static class EngineeringUnits
{
    /// <summary>
    /// Each unit is stored as base = value × Scale + Offset, with base units such as m, m², m³/s,
    /// Pa, W and kg; only temperature uses a non-zero offset.
    /// </summary>
    static EngineeringUnit[] Build()
    {
        var r=new List<EngineeringUnit>();
        void Add(string c,params (string N,double S)[] us){r.AddRange(us.Select(u=>new EngineeringUnit(c,u.N,u.S,0)));}
        Add("Length",("mm",1e-3),("cm",1e-2),("m",1),("km",1000),("inch",.0254),("ft",.3048),("yard",.9144),("mile",1609.344));
        Add("Area",("mm²",1e-6),("cm²",1e-4),("m²",1),("ft²",.09290304),("in²",.00064516),("acre",4046.8564224),("hectare",10000));
        Add("Volume",("mm³",1e-9),("cm³",1e-6),("m³",1),("L",1e-3),("mL",1e-6),("ft³",.028316846592),("in³",.0000163870640),("US gallon",.003785411784),("Imperial gallon",.00454609));
        // Flow factors are derived from volume factors, e.g. L/min = 1e-3/60 m³/s.
        Add("Flow",("L/s",1e-3),("L/min",1e-3/60),("L/hr",1e-3/3600),("m³/s",1),("m³/min",1/60.0),("m³/hr",1/3600.0),("CFM",.028316846592/60),("GPM (US)",.003785411784/60),("GPH (US)",.003785411784/3600),("GPM (Imp)",.00454609/60));
        Add("Velocity",("m/s",1),("ft/s",.3048),("ft/min",.3048/60),("km/h",1000/3600.0));
        Add("Pressure",("Pa",1),("kPa",1e3),("MPa",1e6),("bar",1e5),("mbar",1e2),("psi",6894.757293168),("kgf/cm²",98066.5),("mmH2O",9.80665),("mH2O",9806.65),("inH2O",249.08891),("ftH2O",2989.06692));
        // Temperature uses kelvin as its base: 212 °F gives 212 × 5/9 + 273.15 − 17.78 = 373.15 K.
        r.AddRange(new[]{new EngineeringUnit("Temperature","°C",1,273.15),new EngineeringUnit("Temperature","°F",5/9.0,273.15-32*5/9.0),new EngineeringUnit("Temperature","K",1,0)});
        Add("Power",("W",1),("kW",1e3),("MW",1e6),("HP (mechanical)",745.699871582));
        Add("Apparent power",("VA",1),("kVA",1e3),("MVA",1e6));
        Add("Energy",("J",1),("kJ",1e3),("MJ",1e6),("Wh",3600),("kWh",3.6e6),("MWh",3.6e9),("BTU (IT)",1055.05585262));
        // W and kW also appear under Power, but Convert refuses to convert between categories, so
        // these are separate units.
        Add("Cooling",("W",1),("kW",1e3),("BTU/hr",1055.05585262/3600),("kBTU/hr",1055.05585262*1000/3600),("TR",3516.8528420667));
        Add("Mass",("mg",1e-6),("g",1e-3),("kg",1),("tonne",1000),("lb",.45359237));
        Add("Mass flow",("kg/s",1),("kg/min",1/60.0),("kg/hr",1/3600.0),("lb/hr",.45359237/3600));
        Add("Density",("kg/m³",1),("g/cm³",1000),("lb/ft³",.45359237/.028316846592));
        Add("Force",("N",1),("kN",1000),("kgf",9.80665),("lbf",4.44822161526));
        Add("Torque",("N·m",1),("kN·m",1000),("lb·ft",1.3558179483314));
        return r.ToArray();
    }
    /// <summary>
    /// Built once when the class is first used; every conversion works on these shared instances.
    /// </summary>
    public static IReadOnlyList<EngineeringUnit> All{get;}=Build();
    public static double Convert(double value,EngineeringUnit from,EngineeringUnit to)
    {
        if(!double.IsFinite(value)||from.Category!=to.Category)throw new ArgumentException("Select compatible units and a finite value.");
        // Example: 100 °C becomes base 373.15 K; converting to °F gives (373.15 − 255.37) / 0.5556
        // = 212.
        double basev=value*from.Scale+from.Offset;
        // The −1e-10 tolerance lets rounding error around 0 K pass without throwing.
        if(from.Category=="Temperature"&&basev<-1e-10)throw new ArgumentOutOfRangeException(nameof(value),"Temperature cannot be below absolute zero.");
        double r=(basev-to.Offset)/to.Scale;
        // Catches results that overflow to infinity, such as a huge value multiplied by a large
        // scale.
        if(!double.IsFinite(r))throw new OverflowException("Conversion exceeds the supported range.");
        return r;
    }
    public static string NormalizeNumber(string text)
    {
        // Maps the Unicode minus sign and the Arabic decimal separator to ASCII, and drops the
        // Arabic thousands separator.
        text=(text??"").Trim().Replace('−','-').Replace('٫','.').Replace("٬","");
        // Maps Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits to ASCII
        // digits.
        text=new string(text.Select(c=>c>=1632&&c<=1641?(char)('0'+c-1632):c>=1776&&c<=1785?(char)('0'+c-1776):c).ToArray());
        // Comma grouping such as "1,234,567.8" becomes "1234567.8". "1,234" also matches, so it
        // reads as 1234, not 1.234; a lone comma without a dot, as in "3,5", becomes "3.5".
        if(Regex.IsMatch(text,@"^[+-]?\d{1,3}(,\d{3})+(\.\d+)?$"))text=text.Replace(",","");
        else if(text.Count(c=>c==',')==1&&!text.Contains('.'))text=text.Replace(',', '.');
        // Spaces are removed only after the comma checks: "1 234,5" fails the grouping pattern,
        // becomes "1 234.5", then "1234.5".
        text=text.Replace(" ","");
        return text;
    }
    /// <summary>
    /// Text such as "NaN" or "Infinity" parses, but the IsFinite check makes it fail.
    /// </summary>
    public static bool TryParse(string? text,out double value)=>double.TryParse(NormalizeNumber(text??""),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&double.IsFinite(value);
    /// <summary>
    /// Non-zero magnitudes below 1e-4 or at least 1e9 use seven significant digits; other values,
    /// zero included, show up to six decimals.
    /// </summary>
    public static string Format(double value)=>value.ToString(value!=0&&(Math.Abs(value)<1e-4||Math.Abs(value)>=1e9)?"G7":"0.######",CultureInfo.InvariantCulture);
}
public static class MepCalculations
{
    /// <summary>
    /// NaN and infinities fail both guards, because IsFinite is tested first.
    /// </summary>
    static void Positive(params double[] values){if(values.Any(v=>!double.IsFinite(v)||v<=0))throw new ArgumentException("Positive finite inputs are required.");}
    static void Nonnegative(params double[] values){if(values.Any(v=>!double.IsFinite(v)||v<0))throw new ArgumentException("Non-negative finite inputs are required.");}
    /// <summary>
    /// Mode 0 applies a markup, mode 1 a margin and mode 2 a fixed price. Example: cost 100 with a
    /// 20% margin gives price 125, markup 25% and margin 20%.
    /// </summary>
    public static (double Price,double MarkupPercent,double MarginPercent) Price(double cost,double value,int mode)
    {
        Positive(cost);Nonnegative(value);
        // A margin of 100% or more would divide by zero or produce a negative price.
        if(mode==1&&value>=100)throw new ArgumentException("Margin must be less than 100%.");
        double price=mode switch{0=>cost*(1+value/100),1=>cost/(1-value/100),2=>value,_=>throw new ArgumentException("Invalid pricing mode")};
        // Mode 2 with a zero price fails here, which keeps the margin division below away from
        // zero.
        Positive(price);
        return (price,(price/cost-1)*100,(1-cost/price)*100);
    }
    public static (double Net,double Tax,double Gross) Vat(double amount,double rate,bool inclusive)
    {
        Nonnegative(amount,rate);
        // Inclusive example: amount 115 at 15% gives net 100, tax 15, gross 115.
        double net=inclusive?amount/(1+rate/100):amount;
        return (net,net*rate/100,net*(1+rate/100));
    }
    /// <summary>
    /// Inverts Q = v·πd²/4 to get the diameter in metres.
    /// </summary>
    public static double PipeDiameter(double flowM3s,double velocity){Nonnegative(flowM3s);Positive(velocity);return Math.Sqrt(4*flowM3s/(Math.PI*velocity));}
    public static (double Velocity,double Reynolds,double Friction,double Pascals,double Meters) Pipe(double flowM3s,double diameterM,double lengthM,double roughnessM)
    {
        Nonnegative(flowM3s,lengthM,roughnessM);Positive(diameterM);if(roughnessM>=diameterM)throw new ArgumentException("Roughness must be smaller than internal diameter.");
        // Re = v·D/ν, with ν = 1.004e-6 m²/s.
        double area=Math.PI*diameterM*diameterM/4,v=flowM3s/area,re=v*diameterM/1.004e-6;
        // Zero flow returns zeros early, so the laminar branch never computes 64/0.
        if(re==0)return(0,0,0,0,0);
        // Uses 64/Re below Re 2300; above it, uses the Swamee–Jain explicit friction factor.
        double f=re<2300?64/re:.25/Math.Pow(Math.Log10(roughnessM/(3.7*diameterM)+5.74/Math.Pow(re,.9)),2);
        // Darcy–Weisbach with density 998.2; head in metres divides by 998.2 × 9.80665 = 9788.998.
        double pa=f*(lengthM/diameterM)*998.2*v*v/2;return(v,re,f,pa,pa/9788.99803);
    }
    public static (double Area,double Velocity,double Equivalent) Duct(double flowM3s,double widthM,double heightM,bool round)
    {
        Nonnegative(flowM3s);Positive(widthM);if(!round)Positive(heightM);
        // For a round duct, width is the diameter; for a rectangular duct, the equivalent diameter
        // is 1.3(ab)^0.625/(a+b)^0.25.
        double a=round?Math.PI*widthM*widthM/4:widthM*heightM;return(a,flowM3s/a,round?widthM:1.3*Math.Pow(widthM*heightM,.625)/Math.Pow(widthM+heightM,.25));
    }
    /// <summary>
    /// Example: 10 kW three-phase at 400 V with pf 1 gives 10000 / (1.732 × 400) ≈ 14.43 A.
    /// </summary>
    public static double Current(double loadKw,double voltage,double pf,bool threePhase){Nonnegative(loadKw);Positive(voltage,pf);if(pf>1)throw new ArgumentException("Power factor must be at most 1.");return loadKw*1000/((threePhase?Math.Sqrt(3):1)*voltage*pf);}
    public static (double DropVolts,double DropPercent) VoltageDrop(double current,double voltage,double lengthM,double areaMm2,double pf,bool threePhase,bool aluminium,double temperatureC,double reactanceOhmKm)
    {
        Nonnegative(current,lengthM,reactanceOhmKm);Positive(voltage,areaMm2,pf);
        if(pf>1||temperatureC<0||temperatureC>150)throw new ArgumentException("Check power factor and conductor temperature (0–150°C).");
        // Resistivities are in Ω·mm²/m at 20 °C, and alpha corrects them linearly for conductor
        // temperature.
        double rho=aluminium?0.028264:0.017241;double alpha=aluminium?0.00403:0.00393;
        double resistance=rho*(1+alpha*(temperatureC-20))/areaMm2;
        // The factor is √3 for three-phase and 2 for single-phase; reactance is given per km, so
        // dividing by 1000 gives Ω/m.
        double v=(threePhase?Math.Sqrt(3):2)*current*lengthM*(resistance*pf+(reactanceOhmKm/1000)*Math.Sqrt(1-pf*pf));
        return (v,100*v/voltage);
    }
    /// <summary>
    /// Returns L/s. Example: 100 kW at ΔT 5 gives 100000 / (4180 × 997 × 5) ≈ 0.0048 m³/s, or 4.8
    /// L/s.
    /// </summary>
    public static double ChilledFlow(double coolingKw,double deltaT){Nonnegative(coolingKw);Positive(deltaT);return coolingKw*1000/(4180*997.0*deltaT)*1000;}
    /// <summary>
    /// Returns m³/s, using air density 1.2 and specific heat 1006.
    /// </summary>
    public static double AirFlow(double sensibleKw,double deltaT){Nonnegative(sensibleKw);Positive(deltaT);return sensibleKw*1000/(1.2*1006*deltaT);}
    public static (double Material,double Cost,double TotalDaily,double HourlyPrice,double DailyPrice,double Margin)
        Rate(double material,double labor,double equipment,double subcontract,double transport,double accessories,double other,
             double wastePercent,double overheadPercent,double profit,int mode)
    {
        Nonnegative(material,labor,equipment,subcontract,transport,accessories,other,wastePercent,overheadPercent,profit);
        double direct=material+labor+equipment+subcontract+transport+accessories+other;
        // Waste is charged on material only; the overhead is a percentage of the cost including
        // waste.
        double cost=direct+material*wastePercent/100,total=cost*overheadPercent/100;
        // All-zero inputs return zeros, because Price rejects a zero cost.
        if(cost+total==0)return(0,0,0,0,0,0);
        var p=Price(cost+total,profit,mode);
        return(direct,cost,total,p.Price,p.MarkupPercent,p.MarginPercent);
    }
    public static (double Days,double ManDays,double HoursPerUnit,double CostPerUnit,double LabourHourlyCost,double Productivity)
        Labor(double quantity,double crew,double productivity,double hoursDay,double hourlyCost,double days,int mode)
    {
        Positive(quantity,crew,hoursDay);Nonnegative(hourlyCost);
        // crew % 1 is non-zero for any fractional crew size.
        if(crew%1!=0)throw new ArgumentException("Crew size must be a whole number.");
        // Mode 1 sets productivity so that quantity/productivity equals days × hoursDay. Example:
        // quantity 100, 5 days and 8 hours a day give productivity 2.5 and d = 40.
        if(mode==1){Positive(days);productivity=quantity/(days*hoursDay);}else Positive(productivity);
        double d=quantity/productivity,md=d*crew,cost=md*hourlyCost;
        return(d,md,d/hoursDay,cost/quantity,cost,productivity);
    }
}
