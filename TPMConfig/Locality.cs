namespace TPMConfig.TpmHim.Locality
{
    /// <summary>The five TPM localities of the HIM (TIS) register space.</summary>
    public enum TPM_HIM_Locality
    {
        TPM_HIM_LOCALITY_0,
        TPM_HIM_LOCALITY_1,
        TPM_HIM_LOCALITY_2,
        TPM_HIM_LOCALITY_3,
        TPM_HIM_LOCALITY_4
    }
}
