using System;

namespace VideoOS.Central.Configuration
{
    internal abstract class AssemblyInfoServerBase
    {
        public const string Title = "";
        public const string Description = "";
        public const string Company = "Calbevia Systems";
        public const string Product = "MeltaLio Central Server";
        public const string Copyright = "Copyright © 2010 Calbevia Systems. All rights reserved";
        public const string Trademark = "";

        public const string MajorVersion = "3";	// 0-65534
        public const string MinorVersion = "7";	// 0-65534
        public const string BuildNumber = "0";	// 0-65534 (Corresponding to year and weeknumber, e.g. 0825 for 08 2008, 25th week)
        public const string Revision = "0";	// 0-65534

        public const string Culture = "";		// Currently not used

        public const bool DelaySign = false;
        public const string KeyFileDirectory = @"c:\VideoOS\Common";
        public const string KeyFileName = "videoos.snk";
    }

    #region Version information for an assembly
    /// <summary>
    /// Version information for an assembly consists of the following four values:
    /// (Following is from MSDN .Net help file)
    /// 
    /// Major Version
    /// Minor Version 
    /// Build Number
    /// Revision
    /// 
    /// You can specify all the values or you can default the Build and Revision Numbers 
    /// by using the '*' as shown below:
    /// [assembly: AssemblyVersion("1.0.*")]
    /// 
    /// To sign an assembly (strong naming) you must supply a key pair. A key pair can generated with sn.exe
    /// Pass your key pair to the C# compiler = csc /keyfile:mykey.snk
    /// Pass your key pair to the assembly linker = /keyfile:mykey.snk
    /// 
    /// Pass a public key as PublicKeyBlob. Then pass /delaysign+ to say that this assembly shouldn’t be signed. 
    /// This has the effect of reserving space so it can be signed later. 
    /// Delay-signing (a.k.a. tokenization) allows an assembly to be signed later. 
    /// You can tell an assembly to do this with AssemblyKeyFile and AssemblyDelaySign. 
    /// You delay-sign an assembly by supplying the public key only (instead of both the public & private portion as above) and using AssemblyKeyFile attribute and pass /delaysign to the compiler.
    /// </summary>
    internal class AssemblyInfo : AssemblyInfoServerBase
    {
        internal new const string Title = "MeltaLio Central Component";
        internal new const string Description = "MeltaLio Central Server Component";
        internal new const string MajorVersion = "3";
        internal new const string MinorVersion = "7";
        internal new const string BuildNumber = "0";
        internal new const string Revision = "0";
        internal new const string Product = "MeltaLio Central Server";
        internal const string Version = MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + Revision;
        internal const string FileVersion = MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + Revision;
    }

	#endregion
}
