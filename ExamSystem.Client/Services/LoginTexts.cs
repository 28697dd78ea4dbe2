/*
 * Supplies the sign-in screen's text and turns server errors into messages in five languages. On
 * first use, the shared, settable Current property is set from the operating system's display
 * language, or on other systems from the LC_ALL or LANG environment variable. T finds a row in the
 * table by key and picks the column for Current. Describe reads an exception's code, or failing
 * that its wording and HTTP status, and returns a function rather than a string. Because T reads
 * Current each time that function is called, a message already on screen can be shown again in a
 * language the student picks later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ExamSystem.Client.Services;

/// <summary>
/// Login-screen copy and error text in the languages our students read:
/// English, Vietnamese, Japanese, Korean and Chinese.
/// </summary>
public static class LoginTexts
{
    /// <summary>
    /// Imported from kernel32, so it exists only on Windows. FromSystem calls it only after
    /// OperatingSystem.IsWindows has returned true.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>
    /// The language the operating system is set to, falling back to English.
    /// </summary>
    public static string FromSystem()
    {
        // Any exception from the native call or the environment lookups falls through to the catch
        // and gives "en", so starting up never fails because of language detection.
        try
        {
            // GetUserDefaultUILanguage is the Windows display language.
            if (OperatingSystem.IsWindows())
                return (GetUserDefaultUILanguage() & 0x3FF) switch
                {
                    0x2A => "vi", // LANG_VIETNAMESE
                    0x11 => "ja", // LANG_JAPANESE
                    0x12 => "ko", // LANG_KOREAN
                    0x04 => "zh", // LANG_CHINESE: zh-CN and the zh-* region variants
                    _    => "en",
                };

            // LC_ALL is read before LANG and overrides it. If LC_ALL is unset, LANG is used. If
            // both are unset, FromTag gets null and returns "en". If LC_ALL is set but empty, it
            // is not null, so LANG is never consulted and the result is "en".
            return FromTag(Environment.GetEnvironmentVariable("LC_ALL")
                ?? Environment.GetEnvironmentVariable("LANG"));
        }
        catch (Exception) { return "en"; }
    }

    /// <summary>
    /// Map a locale tag to one of the supported language codes, falling back to English.
    /// </summary>
    /// <param name="tag">Anything at all — a BCP-47 tag, a POSIX locale, 'zh_CN.UTF-8'.</param>
    public static string FromTag(string tag)
    {
        // Null becomes an empty string. Trimming and lower-casing make "  ZH-tw " and "zh_TW" give
        // the same first two letters.
        var code = (tag ?? "").Trim().ToLowerInvariant();
        // Only the first two characters are compared, so region, encoding and separator don't
        // matter. "zh_CN.UTF-8" gives "zh" and "ja-JP" gives "ja". Any tag shorter than two
        // characters, such as "C" or an empty value, gives "en", and so does any other prefix such
        // as "fr" or "po" from "POSIX".
        return code.Length < 2 ? "en" : code[..2] switch
        {
            "vi" => "vi", "ja" => "ja", "ko" => "ko", "zh" => "zh", _ => "en",
        };
    }

    /// <summary>The dropdown's labels, each in its own language and script.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages = new[]
    {
        ("en", "English"), ("vi", "Tiếng Việt"), ("ja", "日本語"), ("ko", "한국어"), ("zh", "中文"),
    };

    /// <summary>
    /// On no match, FirstOrDefault returns a default tuple whose Name is null, and the ?? turns
    /// that into "English". For example, NameOf("fr") returns "English", and NameOf(null) also
    /// returns "English" because no Code is null.
    /// </summary>
    public static string NameOf(string code) => Languages.FirstOrDefault(l => l.Code == code).Name ?? "English";

    /// <summary>
    /// The font family stack for a language's script. Latin-script languages return
    /// null and keep the screen's default font.
    /// </summary>
    public static string? FontFor(string code) => code switch
    {
        "ja" => "fonts:Inter#Inter, Yu Gothic UI, Meiryo UI, Microsoft YaHei UI",
        "ko" => "fonts:Inter#Inter, Malgun Gothic, Microsoft YaHei UI",
        "zh" => "fonts:Inter#Inter, Microsoft YaHei UI, Microsoft YaHei, SimSun",
        _    => null,
    };

    /// <summary>The language in force. The system language until the student chooses otherwise.</summary>
    public static string Current { get; set; } = FromSystem();

    /// <summary>
    /// Turns Current into a column of every Table row. The order 0 to 4 must match the order of
    /// Languages and of the strings in each row. Current can be set to any string, and anything
    /// unrecognised, such as "fr" or "EN" in capitals, gives column 0, English.
    /// </summary>
    private static int Index => Current switch { "vi" => 1, "ja" => 2, "ko" => 3, "zh" => 4, _ => 0 };

    /// <summary>
    /// Indexed by <see cref="Languages"/>: English, Tiếng Việt, 日本語, 한국어, 中文.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        // ----------------------------- sign-in form labels ---------------------------
        ["language"]       = new[] { "Language", "Ngôn ngữ", "言語", "언어", "语言" },
        ["brand"]          = new[] { "SPEAKING EXAMINATION", "KỲ THI NÓI", "スピーキング試験", "말하기 시험", "口语考试" },
        ["headline"]       = new[] { "You're in the right place.", "Bạn đã vào đúng chỗ.",
                                      "ここで合っています。", "제대로 찾아오셨습니다.", "你来对地方了。" },
        ["intro"]          = new[] {
            "The three lines on your exam slip are all you need. Take your time. After you sign in, the screen waits with you until your invigilator opens your paper.",
            "Ba dòng trên phiếu dự thi là tất cả những gì bạn cần. Cứ bình tĩnh. Sau khi đăng nhập, màn hình sẽ chờ cùng bạn cho tới khi giám thị mở đề.",
            "受験票の3行だけで大丈夫です。落ち着いて進めてください。サインイン後は、試験監督が問題を開くまで画面がお待ちします。",
            "수험표에 적힌 세 줄이면 충분합니다. 천천히 하세요. 로그인하면 감독관이 시험지를 열 때까지 화면이 함께 기다립니다.",
            "准考证上的三行信息就是你需要的全部。不用着急。登录后，屏幕会陪你一起等待，直到监考老师打开试卷。",
        },
        ["breath"]         = new[] { "Take a deep breath. Everything you need is right here.",
                                      "Hít một hơi thật sâu. Mọi thứ bạn cần đều đã ở đây.",
                                      "深呼吸しましょう。必要なものはすべてここにあります。",
                                      "숨을 깊이 들이쉬세요. 필요한 모든 것이 여기 있습니다.",
                                      "深呼吸。你需要的一切都在这里。" },
        ["before"]         = new[] { "BEFORE YOU START", "TRƯỚC KHI BẮT ĐẦU", "始める前に", "시작하기 전에", "开始之前" },
        ["examCode"]       = new[] { "Exam code", "Mã kỳ thi", "試験コード", "시험 코드", "考试代码" },
        ["examCodeNote"]   = new[] { "Printed on the slip from your invigilator.", "In trên phiếu giám thị phát cho bạn.",
                                      "試験監督から受け取った受験票に印刷されています。", "감독관에게 받은 수험표에 인쇄되어 있습니다.", "印在监考老师发给你的准考证上。" },
        ["account"]        = new[] { "Account", "Tài khoản", "アカウント", "계정", "账号" },
        ["accountNote"]    = new[] { "Type it exactly as printed.", "Gõ đúng như trên phiếu.",
                                      "印刷どおりに正確に入力してください。", "인쇄된 그대로 정확히 입력하세요.", "请按印刷内容准确输入。" },
        ["password"]       = new[] { "Password", "Mật khẩu", "パスワード", "비밀번호", "密码" },
        ["passwordNote"]   = new[] { "Press Enter and you're in.", "Nhấn Enter là vào.",
                                      "Enter キーを押せばサインインできます。", "Enter 키를 누르면 바로 들어갑니다.", "按 Enter 键即可进入。" },
        ["teacherNote"]    = new[] {
            "Teachers and invigilators: choose the Teacher tab — your rooms open right after sign-in.",
            "Giáo viên và giám thị: chọn thẻ Giáo viên — phòng thi của bạn mở ngay sau khi đăng nhập.",
            "教員・試験監督の方は「教員」タブを選んでください。サインイン後すぐに担当の試験室が開きます。",
            "교사·감독관은 '교사' 탭을 선택하세요. 로그인하면 바로 담당 시험실이 열립니다.",
            "教师和监考老师：请选择“教师”选项卡——登录后会直接打开你负责的考场。",
        },
        ["title"]          = new[] { "Speaking Examination", "Kỳ thi Nói", "スピーキング試験", "말하기 시험", "口语考试" },
        ["subtitle"]       = new[] { "Sign in to your exam session", "Đăng nhập vào ca thi của bạn",
                                      "試験セッションにサインイン", "시험 세션에 로그인", "登录你的考试场次" },
        ["student"]        = new[] { "Student", "Sinh viên", "学生", "학생", "学生" },
        ["teacher"]        = new[] { "Teacher", "Giáo viên", "教員", "교사", "教师" },
        ["server"]         = new[] { "Server", "Máy chủ", "サーバー", "서버", "服务器" },
        ["serverAddress"]  = new[] { "Server address", "Địa chỉ máy chủ", "サーバーのアドレス", "서버 주소", "服务器地址" },
        ["signIn"]         = new[] { "Sign in", "Đăng nhập", "サインイン", "로그인", "登录" },
        ["signingIn"]      = new[] { "Signing in…", "Đang đăng nhập…", "サインイン中…", "로그인 중…", "正在登录…" },
        ["reveal"]         = new[] { "Show / hide the password", "Hiện / ẩn mật khẩu",
                                      "パスワードの表示／非表示", "비밀번호 표시/숨기기", "显示/隐藏密码" },
        ["device"]         = new[] { "Device", "Máy", "端末", "기기", "设备" },

        // --------------------------- connection status ------------------------
        ["status.responding"] = new[] { "“{0}” is responding.", "“{0}” đang hoạt động.",
                                        "「{0}」は応答しています。", "“{0}” 서버가 응답하고 있습니다.", "“{0}” 正在响应。" },
        ["status.none"]       = new[] { "No server in this list is responding. Ask your invigilator to start the exam server.",
                                        "Không máy chủ nào trong danh sách đang phản hồi. Hãy nhờ giám thị bật máy chủ thi.",
                                        "一覧のサーバーがどれも応答していません。試験監督に試験サーバーの起動を依頼してください。",
                                        "목록의 어떤 서버도 응답하지 않습니다. 감독관에게 시험 서버를 켜 달라고 요청하세요.",
                                        "列表中没有服务器响应。请让监考老师启动考试服务器。" },
        ["status.switched"]   = new[] { "“{0}” is not running — switched to “{1}”.", "“{0}” không chạy — đã chuyển sang “{1}”.",
                                        "「{0}」は動作していないため、「{1}」に切り替えました。", "“{0}” 서버가 실행 중이 아니어서 “{1}”(으)로 전환했습니다.",
                                        "“{0}” 未运行——已切换到 “{1}”。" },

        // -------------------------------- errors ------------------------------
        ["err.need_account_password"] = new[] { "Please enter both your account and password.", "Vui lòng nhập cả tài khoản và mật khẩu.",
                                                "アカウントとパスワードの両方を入力してください。", "계정과 비밀번호를 모두 입력하세요.", "请输入账号和密码。" },
        ["err.exam_code_required"]    = new[] { "Enter the exam code. It is printed on the slip your invigilator gave you.",
                                                "Hãy nhập mã kỳ thi. Mã in trên phiếu giám thị phát cho bạn.",
                                                "試験コードを入力してください。試験監督から受け取った受験票に印刷されています。",
                                                "시험 코드를 입력하세요. 감독관에게 받은 수험표에 인쇄되어 있습니다.",
                                                "请输入考试代码。它印在监考老师发给你的准考证上。" },
        ["err.use_student_tab"]       = new[] { "This account signs in on the Student tab. Choose that tab and try again.",
                                                "Tài khoản này đăng nhập ở thẻ Sinh viên. Hãy chọn thẻ đó rồi thử lại.",
                                                "このアカウントは「学生」タブでサインインします。そのタブを選んで、もう一度お試しください。",
                                                "이 계정은 '학생' 탭에서 로그인합니다. 해당 탭을 선택하고 다시 시도하세요.",
                                                "此账号应在“学生”选项卡登录。请选择该选项卡后重试。" },
        ["err.use_teacher_tab"]       = new[] { "This account signs in on the Teacher tab. Choose that tab and try again.",
                                                "Tài khoản này đăng nhập ở thẻ Giáo viên. Hãy chọn thẻ đó rồi thử lại.",
                                                "このアカウントは「教員」タブでサインインします。そのタブを選んで、もう一度お試しください。",
                                                "이 계정은 '교사' 탭에서 로그인합니다. 해당 탭을 선택하고 다시 시도하세요.",
                                                "此账号应在“教师”选项卡登录。请选择该选项卡后重试。" },
        ["err.bad_server_address"]    = new[] { "That server address is not usable. Check it and try again.",
                                                "Địa chỉ máy chủ này không dùng được. Hãy kiểm tra rồi thử lại.",
                                                "このサーバーアドレスは使用できません。確認して、もう一度お試しください。",
                                                "이 서버 주소는 사용할 수 없습니다. 확인 후 다시 시도하세요.",
                                                "此服务器地址不可用。请检查后重试。" },
        ["err.cannot_switch"]         = new[] { "Could not switch to “{0}”: {1}", "Không chuyển được sang “{0}”: {1}",
                                                "「{0}」に切り替えられませんでした: {1}", "“{0}”(으)로 전환할 수 없습니다: {1}",
                                                "无法切换到 “{0}”：{1}" },
        ["err.unreachable"]           = new[] { "Could not reach the exam server. Check the network cable or Wi-Fi, then tell your invigilator.",
                                                "Không kết nối được tới máy chủ thi. Hãy kiểm tra dây mạng hoặc Wi-Fi, rồi báo giám thị.",
                                                "試験サーバーに接続できません。LAN ケーブルまたは Wi-Fi を確認し、試験監督に知らせてください。",
                                                "시험 서버에 연결할 수 없습니다. 네트워크 케이블이나 Wi-Fi를 확인한 뒤 감독관에게 알려 주세요.",
                                                "无法连接到考试服务器。请检查网线或 Wi-Fi，然后告知监考老师。" },
        ["err.timeout"]               = new[] { "The exam server did not answer in time. Please try again.",
                                                "Máy chủ thi không phản hồi kịp. Vui lòng thử lại.",
                                                "試験サーバーから時間内に応答がありません。もう一度お試しください。",
                                                "시험 서버가 제때 응답하지 않았습니다. 다시 시도해 주세요.",
                                                "考试服务器未及时响应。请重试。" },
        ["err.rate_limited"]          = new[] { "Too many sign-in attempts from this computer. Wait {0} seconds, then try again.",
                                                "Máy này đã đăng nhập quá nhiều lần trong thời gian ngắn. Vui lòng đợi {0} giây rồi thử lại.",
                                                "このパソコンからのサインインが短時間に多すぎます。{0} 秒待ってから、もう一度お試しください。",
                                                "이 컴퓨터에서 짧은 시간에 로그인 시도가 너무 많았습니다. {0}초 후에 다시 시도해 주세요.",
                                                "此电脑在短时间内登录次数过多。请等待 {0} 秒后再试。" },
        ["err.bad_credentials"]       = new[] { "Account or password is incorrect.", "Tài khoản hoặc mật khẩu không đúng.",
                                                "アカウントまたはパスワードが正しくありません。", "계정 또는 비밀번호가 올바르지 않습니다.", "账号或密码不正确。" },
        ["err.password_from_another_session"] = new[] {
            "This password is not valid for today's exam session. Ask your invigilator for a new one.",
            "Mật khẩu này không dùng được cho ca thi hôm nay. Hãy xin giám thị mật khẩu mới.",
            "このパスワードは本日の試験セッションでは使えません。試験監督に新しいパスワードをもらってください。",
            "이 비밀번호는 오늘 시험 세션에 사용할 수 없습니다. 감독관에게 새 비밀번호를 받으세요.",
            "此密码不适用于今天的考试场次。请向监考老师索取新密码。" },
        ["err.password_from_another_exam"] = new[] {
            "This password does not match the exam code you entered. Check the slip your invigilator gave you.",
            "Mật khẩu này không khớp với mã kỳ thi bạn đã nhập. Hãy kiểm tra lại phiếu giám thị phát.",
            "このパスワードは入力した試験コードと一致しません。試験監督から受け取った受験票を確認してください。",
            "이 비밀번호는 입력한 시험 코드와 맞지 않습니다. 감독관에게 받은 수험표를 확인하세요.",
            "此密码与你输入的考试代码不匹配。请核对监考老师发给你的准考证。" },
        ["err.password_needs_reissue"] = new[] {
            "This password needs to be re-issued for this exam. Ask your invigilator for a new one.",
            "Mật khẩu này cần được cấp lại cho kỳ thi này. Hãy xin giám thị mật khẩu mới.",
            "このパスワードはこの試験用に再発行が必要です。試験監督に新しいパスワードをもらってください。",
            "이 비밀번호는 이 시험용으로 재발급이 필요합니다. 감독관에게 새 비밀번호를 받으세요.",
            "此密码需要为本次考试重新签发。请向监考老师索取新密码。" },
        ["err.directory_unavailable_slip"] = new[] {
            "Could not reach your school's account server. Sign in with the password on the slip your invigilator gave you.",
            "Không kết nối được máy chủ tài khoản của trường. Hãy đăng nhập bằng mật khẩu trên phiếu giám thị phát.",
            "学校のアカウントサーバーに接続できません。試験監督から受け取った受験票のパスワードでサインインしてください。",
            "학교 계정 서버에 연결할 수 없습니다. 감독관에게 받은 수험표의 비밀번호로 로그인하세요.",
            "无法连接学校的账号服务器。请使用监考老师发给你的准考证上的密码登录。" },
        ["err.directory_unavailable"] = new[] {
            "Could not reach your school's account server. Tell your invigilator — this has to be fixed on the server.",
            "Không kết nối được máy chủ tài khoản của trường. Hãy báo giám thị — lỗi này phải sửa trên máy chủ.",
            "学校のアカウントサーバーに接続できません。試験監督に知らせてください（サーバー側での対応が必要です）。",
            "학교 계정 서버에 연결할 수 없습니다. 감독관에게 알려 주세요. 서버에서 해결해야 합니다.",
            "无法连接学校的账号服务器。请告知监考老师——需要在服务器上处理。" },
        ["err.account_locked"]        = new[] { "This account is locked. Tell your invigilator.", "Tài khoản này đang bị khoá. Hãy báo giám thị.",
                                                "このアカウントはロックされています。試験監督に知らせてください。", "이 계정은 잠겨 있습니다. 감독관에게 알려 주세요.", "此账号已被锁定。请告知监考老师。" },
        ["err.client_version"]        = new[] { "This exam app is not the version the server needs ({0}). Ask your invigilator to copy the current exam app onto this computer.",
                                                "Ứng dụng thi trên máy này không đúng phiên bản máy chủ yêu cầu ({0}). Hãy nhờ giám thị chép bản ứng dụng thi mới vào máy này.",
                                                "このパソコンの試験アプリは、サーバーが必要とするバージョン（{0}）ではありません。試験監督に最新の試験アプリをコピーしてもらってください。",
                                                "이 컴퓨터의 시험 앱은 서버가 요구하는 버전({0})이 아닙니다. 감독관에게 최신 시험 앱을 복사해 달라고 요청하세요.",
                                                "此电脑上的考试应用不是服务器要求的版本（{0}）。请让监考老师将最新的考试应用复制到这台电脑。" },
        ["err.not_allowed_yet"]       = new[] { "Your invigilator has not opened the exam for you yet. Tell them you are ready.",
                                                "Giám thị chưa mở bài thi cho bạn. Hãy báo giám thị là bạn đã sẵn sàng.",
                                                "試験監督がまだあなたの試験を開いていません。準備ができたことを伝えてください。",
                                                "감독관이 아직 시험을 열어 주지 않았습니다. 준비되었다고 알려 주세요.",
                                                "监考老师还没有为你开放考试。请告诉监考老师你已准备好。" },
        ["err.seat_taken"]            = new[] { "This account is already signed in on another computer. Tell your invigilator — they need to reassign it before you can sign in here.",
                                                "Tài khoản này đang đăng nhập trên một máy khác. Hãy báo giám thị — giám thị cần chuyển tài khoản (Reassign) trước khi bạn đăng nhập ở máy này.",
                                                "このアカウントは別のパソコンでサインイン中です。試験監督に知らせてください。このパソコンでサインインするには、監督による再割り当て（Reassign）が必要です。",
                                                "이 계정은 이미 다른 컴퓨터에서 로그인되어 있습니다. 감독관에게 알려 주세요. 이 컴퓨터에서 로그인하려면 감독관이 재배정(Reassign)해야 합니다.",
                                                "此账号已在另一台电脑上登录。请告知监考老师——需要监考老师重新分配（Reassign）后你才能在这台电脑登录。" },
        ["err.exam_not_open"]         = new[] { "This exam has not been opened yet. Tell your invigilator.",
                                                "Kỳ thi này chưa được mở. Hãy báo giám thị.",
                                                "この試験はまだ開始されていません。試験監督に知らせてください。",
                                                "이 시험은 아직 열리지 않았습니다. 감독관에게 알려 주세요.",
                                                "本场考试尚未开放。请告知监考老师。" },
        ["err.exam_not_open_code"]    = new[] { "Exam “{0}” has not been opened yet. Tell your invigilator.",
                                                "Kỳ thi “{0}” chưa được mở. Hãy báo giám thị.",
                                                "試験「{0}」はまだ開始されていません。試験監督に知らせてください。",
                                                "시험 “{0}”은(는) 아직 열리지 않았습니다. 감독관에게 알려 주세요.",
                                                "考试 “{0}” 尚未开放。请告知监考老师。" },
        ["err.room_not_open"]         = new[] { "Your exam room is not open yet, or has closed. Tell your invigilator.",
                                                "Phòng thi của bạn chưa mở hoặc đã đóng. Hãy báo giám thị.",
                                                "あなたの試験室はまだ開いていないか、すでに閉じています。試験監督に知らせてください。",
                                                "시험실이 아직 열리지 않았거나 이미 닫혔습니다. 감독관에게 알려 주세요.",
                                                "你的考场尚未开放或已关闭。请告知监考老师。" },
        ["err.in_many_rooms"]         = new[] { "Your account is in several exam rooms that are open at the same time. Tell your invigilator to fix the room assignment.",
                                                "Tài khoản của bạn đang nằm trong nhiều phòng thi cùng mở một lúc. Hãy báo giám thị sửa lại việc xếp phòng.",
                                                "あなたのアカウントは、同時に開いている複数の試験室に登録されています。試験監督に試験室の割り当てを修正してもらってください。",
                                                "계정이 동시에 열려 있는 여러 시험실에 배정되어 있습니다. 감독관에게 시험실 배정을 수정해 달라고 하세요.",
                                                "你的账号同时被分配到多个正在开放的考场。请让监考老师修正考场分配。" },
        ["err.wrong_exam_code"]       = new[] { "You are not in an open exam room for this exam code. Check the exam code on your slip, or tell your invigilator.",
                                                "Bạn không có trong phòng thi nào đang mở của mã kỳ thi này. Hãy kiểm tra mã kỳ thi trên phiếu, hoặc báo giám thị.",
                                                "この試験コードで開いている試験室に、あなたは登録されていません。受験票の試験コードを確認するか、試験監督に知らせてください。",
                                                "이 시험 코드로 열려 있는 시험실에 배정되어 있지 않습니다. 수험표의 시험 코드를 확인하거나 감독관에게 알려 주세요.",
                                                "你不在此考试代码下任何开放的考场中。请核对准考证上的考试代码，或告知监考老师。" },
        ["err.wrong_exam_code_teacher"] = new[] { "You are not assigned to any exam room for this exam code. Check the exam code, or tell the exam office.",
                                                "Bạn không được phân công phòng thi nào của mã kỳ thi này. Hãy kiểm tra mã kỳ thi, hoặc báo phòng khảo thí.",
                                                "この試験コードの試験室に割り当てられていません。試験コードを確認するか、試験事務室に連絡してください。",
                                                "이 시험 코드의 시험실에 배정되어 있지 않습니다. 시험 코드를 확인하거나 시험 사무실에 문의하세요.",
                                                "你没有被分配到此考试代码的任何考场。请核对考试代码，或联系考务办公室。" },
        ["err.not_listed"]            = new[] { "Your account is not assigned to any open exam room. Tell your invigilator.",
                                                "Tài khoản của bạn chưa được xếp vào phòng thi nào đang mở. Hãy báo giám thị.",
                                                "あなたのアカウントは、開いている試験室に割り当てられていません。試験監督に知らせてください。",
                                                "계정이 열려 있는 시험실에 배정되어 있지 않습니다. 감독관에게 알려 주세요.",
                                                "你的账号未被分配到任何开放的考场。请告知监考老师。" },
        ["err.http404"]               = new[] { "The exam server does not recognise this request (404) — the server and this exam app may be different versions. Tell your invigilator.",
                                                "Máy chủ thi không nhận ra yêu cầu này (404) — có thể máy chủ và ứng dụng thi khác phiên bản. Hãy báo giám thị.",
                                                "試験サーバーがこの要求を認識できません（404）。サーバーとこのアプリのバージョンが異なる可能性があります。試験監督に知らせてください。",
                                                "시험 서버가 이 요청을 인식하지 못했습니다(404). 서버와 시험 앱의 버전이 다를 수 있습니다. 감독관에게 알려 주세요.",
                                                "考试服务器无法识别此请求（404），服务器与考试应用的版本可能不一致。请告知监考老师。" },
        ["err.http500"]               = new[] { "The exam server hit an internal error ({0}). Try again; if it happens again, tell your invigilator.",
                                                "Máy chủ thi gặp lỗi bên trong ({0}). Hãy thử lại; nếu vẫn lỗi, báo giám thị.",
                                                "試験サーバーで内部エラー（{0}）が発生しました。もう一度お試しください。繰り返す場合は試験監督に知らせてください。",
                                                "시험 서버에 내부 오류({0})가 발생했습니다. 다시 시도하고, 계속되면 감독관에게 알려 주세요.",
                                                "考试服务器发生内部错误（{0}）。请重试；如果仍然出错，请告知监考老师。" },
        ["err.http503"]               = new[] { "The exam server is not available right now ({0}). Wait a moment and try again, or tell your invigilator.",
                                                "Máy chủ thi tạm thời không sẵn sàng ({0}). Đợi một lát rồi thử lại, hoặc báo giám thị.",
                                                "試験サーバーは現在利用できません（{0}）。しばらく待ってから再度お試しいただくか、試験監督に知らせてください。",
                                                "시험 서버를 지금 사용할 수 없습니다({0}). 잠시 후 다시 시도하거나 감독관에게 알려 주세요.",
                                                "考试服务器暂时不可用（{0}）。请稍候再试，或告知监考老师。" },
        ["err.http"]                  = new[] { "The exam server answered with error {0}. Tell your invigilator.",
                                                "Máy chủ thi trả về lỗi {0}. Hãy báo giám thị.",
                                                "試験サーバーがエラー {0} を返しました。試験監督に知らせてください。",
                                                "시험 서버가 오류 {0}을(를) 반환했습니다. 감독관에게 알려 주세요.",
                                                "考试服务器返回错误 {0}。请告知监考老师。" },
    };

    /// <summary>Look a key up in the current language; an unknown key is returned as it is.</summary>
    public static string T(string key, params object[] args)
    {
        // An unknown key comes back as itself. A missing row therefore shows its key, for example
        // "err.foo", instead of throwing.
        if (!Table.TryGetValue(key, out var row))
            return key;
        // With no arguments the stored string is returned untouched, so braces in it are never
        // parsed. With arguments, string.Format uses the invariant culture so numbers look the
        // same whatever the machine's culture. Each placeholder in the chosen string must have a
        // matching argument, or Format throws. For example, T("err.rate_limited", 45) in English
        // gives "Too many sign-in attempts from this computer. Wait 45 seconds, then try again."
        return (args.Length == 0) ? row[Index] : string.Format(CultureInfo.InvariantCulture, row[Index], args);
    }

    /// <summary>
    /// Describe an <see cref="ApiException"/> to a student, by its error code where the
    /// server gives one and otherwise by the server's wording. An error that is not
    /// recognised is shown as the server's own message.
    /// </summary>
    public static Func<string> Describe(ApiException ex, bool asTeacher, string? examCode)
    {
        // A null Message is treated as empty, so the StartsWith, Contains and Regex calls below
        // can run without null checks.
        var message = ex.Message ?? "";
        // A known server error code decides the result first. Only when Code matches none of these
        // cases does the wording and status matching below take over.
        switch (ex.Code)
        {
            // The wait time is taken from the server's message, not from a header.
            case "rate_limited":
            {
                // Seconds is read once here, and the lambda captures that number. "Wait 42
                // seconds" shows 42. A message without that phrase shows the default of 60.
                var seconds = Seconds(message) ?? 60;
                return () => T("err.rate_limited", seconds);
            }
            // The seven codes in this group each have a table row named "err." plus the code, so
            // one return covers them all.
            case "seat_taken":
            case "account_locked":
            case "not_allowed_yet":
            case "exam_code_required":
            case "password_from_another_session":
            case "password_from_another_exam":
            case "password_needs_reissue":
                // For example, Code "seat_taken" looks up "err.seat_taken". The key is built
                // inside the lambda, and each row is looked up in whatever language is current
                // when the text is shown.
                return () => T("err." + ex.Code);
            // The same code has two texts. The wording picks between them.
            case "directory_unavailable":
                // If the server mentions "slip" in any letter case, the student is told to use the
                // slip password. Otherwise the message says the problem must be solved on the
                // server.
                return message.Contains("slip", StringComparison.OrdinalIgnoreCase)
                    ? () => T("err.directory_unavailable_slip")
                    : () => T("err.directory_unavailable");
            // The version the server asks for is copied into the translated text when it can be
            // found.
            case "client_version":
            {
                // The pattern needs at least one dot, so "needs version 3.2.1" captures "3.2.1"
                // while "needs version 3" captures nothing. When there is no match,
                // Groups[1].Value is an empty string.
                var wanted = Regex.Match(message, @"needs version (\d+(?:\.\d+)+)").Groups[1].Value;
                // If no version was captured, the server's own message is shown untranslated
                // instead of a sentence with an empty version.
                return wanted.Length > 0 ? () => T("err.client_version", wanted) : () => message;
            }
            // Which tab to point to depends only on the server's wording.
            case "wrong_role_tab":
                // The comparison is ordinal and case-sensitive. Only the exact phrase "Teacher
                // tab" points to the Teacher tab. Any other wording, including "teacher tab" in
                // lower case, points to the Student tab.
                return message.Contains("Teacher tab", StringComparison.Ordinal)
                    ? () => T("err.use_teacher_tab")
                    : () => T("err.use_student_tab");
        }

        // Errors without a known code are matched by the server's English wording.
        if (message.StartsWith("Exam “", StringComparison.Ordinal) &&
            message.Contains("has not been opened yet", StringComparison.Ordinal))
        {
            // The exam code in the message is the one the caller passes in, not text parsed from
            // the server's message. If that code is null, empty or blank, the message without a
            // code is used.
            return string.IsNullOrWhiteSpace(examCode) ? () => T("err.exam_not_open")
                                                       : () => T("err.exam_not_open_code", examCode);
        }
        // Each check below compares the start of the message, ordinally and case-sensitively, with
        // the server's English sentence. Any change in that wording lets the message fall through
        // to the status checks.
        if (message.StartsWith("This exam has not been opened yet", StringComparison.Ordinal))
            return () => T("err.exam_not_open");
        // Covers a room that is not open yet and one that has already closed, as one message.
        if (message.StartsWith("Your exam room is not open yet", StringComparison.Ordinal))
            return () => T("err.room_not_open");
        // Checked before the exam-code prefixes. No two of these prefixes begin the same way, so
        // the order among them does not change the result.
        if (message.StartsWith("Your account is in several exam rooms", StringComparison.Ordinal))
            return () => T("err.in_many_rooms");
        // The student's version of the wrong-exam-code error. It tells the student to check their
        // slip.
        if (message.StartsWith("You are not in an open exam room for this exam code", StringComparison.Ordinal))
            return () => T("err.wrong_exam_code");
        // The teacher's version of the wrong-exam-code error. It tells them to contact the exam
        // office, not the invigilator.
        if (message.StartsWith("You are not assigned to any exam room for this exam code", StringComparison.Ordinal))
            return () => T("err.wrong_exam_code_teacher");
        // Used when the account is in no open room at all, whatever exam code was entered.
        if (message.StartsWith("Your account is not assigned to any open exam room", StringComparison.Ordinal))
            return () => T("err.not_listed");
        // Catches the exam-code-required error when the server sends the sentence without the
        // code.
        if (message.StartsWith("Enter the exam code", StringComparison.Ordinal))
            return () => T("err.exam_code_required");
        // The server's wording "missing" maps to the same message the form shows when a field is
        // left empty.
        if (message.StartsWith("Account or password is missing", StringComparison.Ordinal))
            return () => T("err.need_account_password");
        // Catches a wrong-credentials message whatever its HTTP status, before the status checks
        // below.
        if (message.StartsWith("Account or password is incorrect", StringComparison.Ordinal))
            return () => T("err.bad_credentials");

        // A message starting with "Error " is taken to carry nothing better than the status
        // itself, so only then are the status-based texts used. Any other message is shown as the
        // server wrote it.
        var coded = message.StartsWith("Error ", StringComparison.Ordinal);
        // The numeric status, for example 502, is what the status texts insert into their
        // placeholder.
        var code = (int)ex.Status;
        // A 401 always means wrong credentials, whether or not the message starts with "Error ".
        if (ex.Status == HttpStatusCode.Unauthorized) return () => T("err.bad_credentials");
        // A 429 without the rate_limited code still gets the wait text. Here Seconds is parsed
        // when the function is built, again with a default of 60.
        if (ex.Status == HttpStatusCode.TooManyRequests)
            return () => T("err.rate_limited", Seconds(message) ?? 60);
        // For any other status, a message not starting with "Error " is returned word for word, in
        // the server's language.
        if (!coded) return () => message;

        // Only messages starting with "Error " reach this point. 404 suggests a version mismatch.
        // 408 and 504 count as timeouts. 502 and 503 show the unavailable text with their own
        // number. Any other status of 500 or above, for example 500 or 507, uses the
        // internal-error text. Anything lower, for example 409, uses the general "error {0}" text.
        return ex.Status switch
        {
            HttpStatusCode.NotFound => () => T("err.http404"),
            HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => () => T("err.timeout"),
            HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable => () => T("err.http503", code),
            _ => code >= 500 ? () => T("err.http500", code) : () => T("err.http", code),
        };
    }

    /// <summary>
    /// Returns null when the message has no usable number, so each caller can choose its own
    /// default.
    /// </summary>
    private static int? Seconds(string message)
    {
        // The match is case-sensitive and needs a digit run between "Wait " and " seconds". "Wait
        // 30 seconds, then retry" matches with 30, while "wait 30 seconds" does not match.
        var m = Regex.Match(message, @"Wait (\d+) seconds");
        // int.TryParse fails on a digit run too large for an int, such as "Wait 99999999999
        // seconds", so that case also gives null and the caller's default.
        return m.Success && int.TryParse(m.Groups[1].Value, out var s) ? s : null;
    }
}
