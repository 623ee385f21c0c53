using System;

namespace NordeVik
{

	/// <summary>
	/// Delegate handler for Connection Status
	/// </summary>
	public delegate void NordeVikConnectionStatus(NordeVikChannelBase s,ConnectionState tConnectionState);

	/// <summary>
	/// Delegate handler for OperationStatus
	/// </summary>
	public delegate void NordeVikOperationStatus(NordeVikChannelBase s,OperationName tOperationName,OperationMode tOperationMode);

	/// <summary>
	/// Delegate handler for progress
	/// </summary>
	public delegate void NordeVikProgressHandler(NordeVikChannelBase s,Int32 Percentage);

	/// <summary>
	/// Delegate handler for discovery
	/// </summary>
	public delegate void NordeVikDiscoveryHandler(NordeVikChannelBase s, DiscoveryObject tDiscoveryObject);

	/// <summary>
	/// Delegate handler for logging
	/// </summary>
	public delegate void NordeVikLogEventHandler(NordeVikChannelBase s, NordeVikLogEventArgs e);

	/// <summary>
	/// Delegate handler for ResponseStatus
	/// </summary>
	public delegate void NordeVikResonseStatus(NordeVikChannelBase s,ResponseStatus tResponseStatus);

	/// <summary>
	/// Delegate handler for CommBuffer
	/// </summary>
	public delegate void NordeVikRawResponseBuffer(NordeVikChannelBase s,ResponseStatus tResponseStatus, byte MessageType, CommBuffer MessageBuffer);

	/// <summary>
	/// NordeVikChargerResponse
	/// </summary>
	public delegate void NordeVikChargerResponseObject(NordeVikChannelBase s,SmartObject tSmartObject,OperationName tOperationName);
}
