/*
 * Turns one set of pole readings into a security grade and a maintenance grade. The owner sets the
 * inputs through the internal properties and then calls Compute. Compute adjusts force for pole
 * age, rain and temperature, and moisture for wet conditions. It combines the two into a sigma
 * using the coefficients of the parameter set chosen by StandardCalcParameters.SelectParameters,
 * then grades that sigma twice through GetLight. Compute needs a selected parameter set and
 * non-null Force and Moisture, and ResetResults clears both of those inputs.
 */
using System;
using System.Runtime.CompilerServices;

namespace WELRINEX.Polux.Calculation
{
	/// <summary>
	/// Security level calculation.
	/// </summary>
	public class StandardCalcOneMeasurement
	{
		/// <summary>
		/// Set once by the constructor and exposed read-only through Owner.
		/// </summary>
		StandardCalcPole	m_scpOwner						=	null;
		int?				m_nAge							=	null;
		bool				m_bMoistureGround				=	false;
		bool				m_bStrongRain					=	false;
		double?				m_dTemperature					=	null;
		Impregnation		m_iImpregnation					=	null;
		int?				m_nForce						=	null;
		int?				m_nMoisture						=	null;
		/// <summary>
		/// Outputs of Compute; they stay null or Undefined until Compute has run, and ResetResults
		/// returns them to that state.
		/// </summary>
		int?				m_nForceCorrected				=	null;
		int?				m_nMoistureCorrected			=	null;
		double?				m_dSigma						=	null;
		PoluxResults		m_prSecurity					=	PoluxResults.Undefined;
		PoluxResults		m_prMaintenance					=	PoluxResults.Undefined;

		internal int?			PoleAge									{ get => this.m_nAge; set => this.m_nAge=value; }
		internal bool			MoistureGround							{ get => this.m_bMoistureGround; set => this.m_bMoistureGround=value; }
		internal bool			StrongRain								{ get => this.m_bStrongRain; set => this.m_bStrongRain=value; }
		internal double?		Temperature								{ get => this.m_dTemperature; set => this.m_dTemperature=value; }
		internal Impregnation	Impregnation							{ get => this.m_iImpregnation; set => this.m_iImpregnation=value; }
		internal int?			Force									{ get => this.m_nForce; set => this.m_nForce=value; }
		internal int?			Moisture								{ get => this.m_nMoisture; set => this.m_nMoisture=value; }

		public StandardCalcPole	Owner									=> this.m_scpOwner;
		public int?				ForceCorrected							=> this.m_nForceCorrected;
		public int?				MoistureCorrected						=> this.m_nMoistureCorrected;
		public double?			Sigma									=> this.m_dSigma;
		public PoluxResults		Security								=> this.m_prSecurity;
		public PoluxResults		Maintenance								=> this.m_prMaintenance;

		internal StandardCalcOneMeasurement(StandardCalcPole p_scpOwner)
		{
			this.m_scpOwner=p_scpOwner;
			this.ResetResults();
		}
		/// <summary>
		/// Grades a sigma against three rising limits (below FR is red, below FG orange, below G
		/// light green, otherwise green). A force floor and moisture limits can then lower the
		/// grade. The comparisons on PoluxResults treat a better grade as a larger enum value.
		/// </summary>
		static internal PoluxResults GetLight(double p_dSigmaFR, double p_dSigmaFG, double p_dSigmaG, int? p_nForceR, int? p_nMoistureG, int? p_nMoistureR, int p_nForce, double p_dSigma, int p_nMoisture)
		{
		PoluxResults	pr;

				// A NaN sigma yields Undefined before any limit is consulted.
				if(double.IsNaN(p_dSigma))
				{
					return PoluxResults.Undefined;
				}

				// A force below the red floor gives Red at once, whatever the sigma or moisture.
				if(p_nForceR!=null)
					if(p_nForce<(int)p_nForceR)
						return PoluxResults.Red;

				pr=PoluxResults.Undefined;
				if(p_dSigma<p_dSigmaFR)
					pr=PoluxResults.Red;
				else if(p_dSigma<p_dSigmaFG)
					pr=PoluxResults.Orange;
				else if(p_dSigma<p_dSigmaG)
					pr=PoluxResults.LightGreen;
				else
					pr=PoluxResults.Green;

				// A lifted comparison with a null limit is false, so the limits are only checked
				// against each other when both are set, and a single limit never throws.
				if(p_nMoistureG!=null || p_nMoistureR!=null)
					if(p_nMoistureG>p_nMoistureR)
						throw(new ArgumentException("Incorrect moisture limits", "p_nMoistureG must be less than p_nMoistureR"));
				// With limits 30 and 50, moisture 60 lowers Green or LightGreen to Orange and
				// turns Orange or Red into Red, while moisture 40 only caps Green at LightGreen.
				if(p_nMoistureR!=null && p_nMoisture>p_nMoistureR)
				{
					if(pr>PoluxResults.Orange)
						pr=PoluxResults.Orange;
					else
						pr=PoluxResults.Red;
				}
				else if(p_nMoistureG!=null && p_nMoisture>p_nMoistureG && pr>PoluxResults.LightGreen)
					pr=PoluxResults.LightGreen;
			return pr;
		}
		internal void ResetResults()
		{
			// The measured inputs are cleared along with the results, so Force and Moisture must
			// be set again before the next Compute.
			this.m_nForce=null;
			this.m_nMoisture=null;

			this.m_nForceCorrected=null;
			this.m_nMoistureCorrected=null;
			this.m_dSigma=null;
			this.m_prSecurity=PoluxResults.Undefined;
			this.m_prMaintenance=PoluxResults.Undefined;
		}
		internal void Compute()
		{
			this.m_nForceCorrected=this.m_nForce;
			// Only a positive youth offset is added; otherwise a pole aged 0 to 9 with force under
			// 60 gets force times 1.3, truncated, so 50 becomes 65.
			int nYouthOffset=this.PoleAge!=null ? StandardCalcParameters.GetYouthForceOffset((int)this.PoleAge) : 0;
			if(nYouthOffset>0)
				this.m_nForceCorrected+=nYouthOffset;
			else
				if(this.PoleAge!=null && (int)this.PoleAge>=0 && (int)this.PoleAge<10 && (int)this.Force<60)
					this.m_nForceCorrected=(int)(this.m_nForce.Value*1.3);


			this.m_nMoistureCorrected=this.m_nMoisture;
			if(this.m_bMoistureGround)
				if(this.m_nMoisture>120)
					this.m_nMoistureCorrected=50;
			// Strong rain recomputes force from the raw reading and so replaces any youth
			// correction: raw 40 with a youth offset of 10 gives 50, then 52 here.
			if(this.m_bStrongRain)
			{
				if(this.m_nMoisture>120)
					this.m_nMoistureCorrected=50;
				if(this.m_nForce<60)
					this.m_nForceCorrected=(int)(this.m_nForce.Value*1.3);
			}

			// The temperature is clamped to -20..10 and scales force by 0.01*t+0.9, from 0.7 at
			// -20 to 1.0 at 10; at 0 a force of 60 becomes 54, and the Temperature property itself
			// keeps the unclamped value.
			double?	dTemp=this.Temperature;
			if(dTemp!=null)
			{
				if((double)dTemp>10)
					dTemp=10;
				if((double)dTemp<-20)
					dTemp=-20;
				this.m_nForceCorrected=(int)((0.01*((double)dTemp)+0.9)*this.m_nForceCorrected.Value);
			}


			// A non-positive corrected force or a negative sum forces sigma to 0.
			this.m_dSigma=(StandardCalcParameters.SigmaForce * this.m_nForceCorrected.Value) + (StandardCalcParameters.SigmaMoist * this.m_nMoistureCorrected.Value) + StandardCalcParameters.SigmaConst;
			if(this.m_nForceCorrected<=0 || this.m_dSigma<0.0)
				this.m_dSigma=0.0;


			// Security grading passes no moisture limits, so only force and sigma affect it; the
			// .Value calls throw if the selected parameter row left a limit empty.
			this.m_prSecurity=StandardCalcOneMeasurement.GetLight(StandardCalcParameters.SecFR.Value, StandardCalcParameters.SecFG.Value, StandardCalcParameters.SecG.Value, StandardCalcParameters.SecRForce, null, null, this.m_nForceCorrected.Value, this.m_dSigma.Value, this.m_nMoistureCorrected.Value);

			this.m_prMaintenance=StandardCalcOneMeasurement.GetLight(StandardCalcParameters.MaintFR.Value, StandardCalcParameters.MaintFG.Value, StandardCalcParameters.MaintG.Value, StandardCalcParameters.MaintRForce, StandardCalcParameters.MaintMoistG, StandardCalcParameters.MaintMoistR, this.m_nForceCorrected.Value, this.m_dSigma.Value, this.m_nMoistureCorrected.Value);
		}
	}
}
