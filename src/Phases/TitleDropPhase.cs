using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObraDex.Admin;

namespace ObraDex.Phases;

/// <summary>
/// Phase 0 — Office slides in from the left at the same speed as Tanks slides in from the right.
/// When each word lands, it gently drifts onward as it fades out.
/// IsComplete fires once both words are fully faded off.
/// </summary>
public class TitleDropPhase
{
	public bool IsComplete { get; private set; }

	private float _officeX;
	private float _tanksX;

	private readonly float _officeLandX;
	private readonly float _tanksLandX;
	private readonly float _officeY;
	private readonly float _tanksY;

	private bool _officeLanded;
	private bool _tanksLanded;

	private const float SlideEaseSpeed = 0.11f;
	private const float LandThreshold  = 6f;
	private const float DriftSpeed     = 1.8f;   // px per frame after landing
	private const float FadeSpeed      = 0.009f;  // ~1.8s full fade once landed

	private float _officeAlpha = 1f;
	private float _tanksAlpha  = 1f;

	public TitleDropPhase()
	{
		int sw = Graphics.Current.ScreenWidth;
		int sh = Graphics.Current.ScreenHeight;
		// Line height comes from "Office" and is used for both words, so they sit 20px apart
		// either side of the vertical midpoint.
		float lineH = Graphics.Current.Fonts["arial-144"].MeasureString("Office").Y;

		_officeLandX = sw / 2f;
		_tanksLandX  = sw / 2f;

		// Both words start 1600px off their screen edge, so with the same easing they land on the
		// same frame.
		_officeX = -1600f;
		_tanksX  =  sw + 1600f;

		_officeY = sh / 2f - lineH - 10f;
		_tanksY  = sh / 2f + 10f;
	}

	public void Update()
	{
		if (!_officeLanded)
		{
			_officeX = Global.Ease(_officeX, _officeLandX, SlideEaseSpeed);
			// Easing only approaches the target, so within 6px the word snaps to it and is marked
			// as landed.
			if (Math.Abs(_officeX - _officeLandX) < LandThreshold)
			{
				_officeX      = _officeLandX;
				_officeLanded = true;
			}
		}
		else
		{
			// Office keeps drifting right and Tanks left, each crossing past the centre while
			// fading.
			_officeX    += DriftSpeed;
			// At 0.009 per frame a full fade takes about 111 frames.
			_officeAlpha = Math.Max(0f, _officeAlpha - FadeSpeed);
		}

		if (!_tanksLanded)
		{
			_tanksX = Global.Ease(_tanksX, _tanksLandX, SlideEaseSpeed);
			if (Math.Abs(_tanksX - _tanksLandX) < LandThreshold)
			{
				_tanksX      = _tanksLandX;
				_tanksLanded = true;
			}
		}
		else
		{
			_tanksX    -= DriftSpeed;
			_tanksAlpha = Math.Max(0f, _tanksAlpha - FadeSpeed);
		}

		// Completes only after both words are landed and fully faded.
		if (_officeLanded && _tanksLanded && _officeAlpha <= 0f && _tanksAlpha <= 0f)
			IsComplete = true;
	}

	public void Draw()
	{
		var g    = Graphics.Current;
		var font = g.Fonts["arial-144"];

		g.SpriteB.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);

		// Fully faded words are skipped.
		if (_officeAlpha > 0f)
		{
			var offSize = font.MeasureString("Office");
			g.SpriteB.DrawString(
				font, "Office",
				new Vector2(_officeX - offSize.X / 2f, _officeY),
				Color.Gold * _officeAlpha);
		}

		if (_tanksAlpha > 0f)
		{
			var tkSize = font.MeasureString("Tanks");
			g.SpriteB.DrawString(
				font, "Tanks",
				new Vector2(_tanksX - tkSize.X / 2f, _tanksY),
				Color.Gold * _tanksAlpha);
		}

		g.SpriteB.End();
	}
}
