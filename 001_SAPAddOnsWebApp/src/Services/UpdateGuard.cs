namespace SAP_AddOns_WebApp.Services;

/// <summary>Câu trả lời cho lệnh /api bị giữ lại trong lúc đã giao việc cập nhật hoặc quay về bản trước.</summary>
public static class UpdateGuard
{
    /// <summary>
    /// Nói rõ việc đang làm (theo <see cref="UpdateGate.What"/>) và chưa gửi gì vào SAP, để người dùng biết thử lại sau
    /// là an toàn.
    /// </summary>
    public static object Payload(UpdateService updates)
    {
        var what = UpdateGate.What ?? "cập nhật";
        return new
        {
            error = "updating",
            what,
            version = updates.Version,
            message = "SAP AddOns đang " + what + ", chưa gửi gì vào SAP. Thử lại sau ít phút.",
        };
    }
}
