namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Các màn hình chức năng mà giấy phép mở, theo thứ tự trên menu: khóa là tên mục (section) của trang, kèm tên hiện
/// trên menu và một dòng mô tả việc màn hình làm — màn License dùng để cho biết giấy phép đang mở những gì.
/// </summary>
public static class LicenseScreens
{
    public static readonly IReadOnlyDictionary<string, (string Label, string Doc)> Menu =
        new Dictionary<string, (string Label, string Doc)>
        {
            ["documents-import"] = ("Nhập chứng từ", "Nhập chứng từ SAP từ file Excel theo mẫu, gửi thật hoặc lưu nháp, theo dõi và tải kết quả."),
            ["documents-copy"] = ("Sao chép chứng từ", "Tạo chứng từ mới từ chứng từ đang mở (ví dụ đơn hàng thành hóa đơn) qua file Excel."),
            ["lots"] = ("Lô / Serial", "Chọn lô, serial cho chứng từ, gợi ý theo FIFO/FEFO và kiểm tồn trước khi gửi."),
            ["payments"] = ("Thanh toán theo tham chiếu", "Lập phiếu thu, phiếu chi cho các chứng từ còn mở từ file Excel."),
            ["master-data"] = ("Dữ liệu chủ", "Tạo và cập nhật mặt hàng, đối tác, trung tâm chi phí từ file Excel; có file hoàn tác."),
            ["udf"] = ("Trường người dùng (UDF)", "Tạo, sửa, xóa trường và bảng người dùng trên một hoặc nhiều công ty."),
            ["udf-import"] = ("Nhập UDF từ Excel", "Khai báo trường người dùng hàng loạt từ file Excel."),
            ["udo-import"] = ("Nhập dữ liệu bảng / UDO", "Nhập dữ liệu vào bảng người dùng và đối tượng UDO từ file Excel."),
        };
}
