namespace ZalriTra.Data
{
    // Codes for result of an operation. These values can be returned by e.g. OperationResponse.
    public enum ResultCode : short
    {
        /// <summary>
        /// Ok is 0; every nonzero code is an error.
        /// </summary>
        Ok = 0,

        ErrorRoomsNotfifierAlreadyRegistered = 1,
        ErrorRoomDoesntExist = 2,
        ErrorClientIsAlreadyInThisRoom = 3,
        ErrorClientHasNoRoom = 4,
        ErrorClientIsNotInRoom = 5,
        ErrorRoomsNotifierNotRegistered = 6,
    }
}
