/*
 * A WCF service contract for map objects (visual elements), their ownership trees, GPS-area
 * queries, plug-ins and client tokens. Every operation declares MapServiceFault as a fault
 * contract, so failures can reach clients as typed SOAP faults and not only as generic errors. The
 * namespace in ServiceContract becomes part of the contract's XML namespace and action names, so
 * clients must use the same value. Most operations take a token as their first argument.
 */
using VideoOS.Central.ServerAPI;

using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace VideoOS.Central.Server
{
	[ServiceContract(Namespace="http://VideoOS.ServiceModel.Map")]
	public interface IMapCommand
	{
		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		VisualElement	CreateObject(string token, VisualElement visualElement);

		/// <summary>
		/// Returns a DateTime instead of the updated element.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		DateTime		UpdateObject(string token, VisualElement visualElement, bool force);

		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		VisualElement	GetObject(string token, string ID, string visualOwnerID);
		
		/// <summary>
		/// Takes a type Guid, a relation type Guid, a starting ID and a maxLevels depth, and
		/// returns TypeForTree entries.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		TypeForTree[]	GetAllObjectsOfType(string token, Guid type, Guid relationType, string ID, int maxLevels);
		
		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		VisualElement[]	GetAllObjectsOnVisualElement(string token, string ID);

		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		VisualElement[] GetObjectsWithinGPSArea(string token, Bounds area);
		
		/// <summary>
		/// Both delete operations return arrays of VisualElement instead of void.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		VisualElement[]	DeleteObject(string token, VisualElement visualElement);
		
		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		VisualElement[] DeleteObjects(string token, VisualElement[] elementsToDelete);
		
		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		void DeleteObjectAndChildObjects(string token, string ID, string visualOwnerID, bool recursive);

		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		MapPlugInType[]	GetPlugIns(string token);

		[OperationContract]
		[FaultContract(typeof(MapServiceFault))]
		void ActivatePlugInAction(string token, Guid plugInTypeID, Guid ID, object action);

		/// <summary>
		/// Takes the old token and the new token that replaces it.
		/// </summary>
		[OperationContract]
        [FaultContract(typeof(MapServiceFault))]
        void UpdateToken(string oldToken, string newToken);

		[OperationContract]
        [FaultContract(typeof(MapServiceFault))]
        void Logout(string token);

		/// <summary>
		/// These two operations convert between a type Guid and the ObjectType enum in either
		/// direction; unlike the other operations, they take no token.
		/// </summary>
		[OperationContract]
        [FaultContract(typeof(MapServiceFault))]
        ObjectType GuidToObjectType(Guid type);

		[OperationContract]
        [FaultContract(typeof(MapServiceFault))]
        Guid ObjectTypeToGuid(ObjectType type);
	}
}
