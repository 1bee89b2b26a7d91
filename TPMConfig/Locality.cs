namespace TPMConfig.TpmHim.Locality
{
    /// <summary>The five TPM localities of the HIM (TIS) register space.</summary>
    public enum TPM_HIM_Locality
    {
        LOCALITY_0,
        LOCALITY_1,
        LOCALITY_2,
        LOCALITY_3,
        LOCALITY_4
    }
}
