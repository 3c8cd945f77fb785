namespace NAPS2
{
	/// <summary>
	/// The JPEG quality presets; each is described by the TalderexResources string of the same name.
	/// </summary>
	public enum QualityTyp
	{
		QualityStepOne,
		QualityStepTwo,
		QualityStepThree,
		QualityStepFour
	}
}
