namespace ValroNor;

/// <summary>리모컨 칸 하나.</summary>
internal sealed record RemoteItem(
    string Id,
    string Label,
    string Glyph,
    int Set,
    Action<RemoteRun> Run)
{
    /// <summary>나중에 만들 칸을 예약해 둘 때 true.</summary>
    public bool Soon { get; init; }

    /// <summary>이 칸을 지금 눌러도 되는지 묻는 검사. null이면 언제나 눌러도 돼요.</summary>
    public Func<bool>? Available { get; init; }

    /// <summary>
    /// Runs the check on every read, so the answer follows the current state rather than one
    /// captured when the item was made.
    /// </summary>
    public bool IsAvailable => Available?.Invoke() ?? true;

    /// <summary>칸 오른쪽 위에 띄우는 숫자. null이면 안 띄워요. 그 순간 값을 돌려줘요.</summary>
    public Func<int?>? Badge { get; init; }

    /// <summary>Label 대신 그림을 넣고 싶을 때 만들어 줘요. null이면 Glyph를 그대로 써요.</summary>
    public Func<System.Windows.Media.ImageSource?>? Icon { get; init; }
}

/// <summary>칸을 실행할 때 넘겨주는 알림 통로와 고르기 창.</summary>
internal sealed record RemoteRun(Action<string> Notify, PickerWindow Picker);
