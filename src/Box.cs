/*
 * Wraps a four-point soft body from the physics world as a draggable game piece. It builds the
 * square body, draws it as a two-triangle colored mesh with a face sprite on top, and tracks the
 * drag, selection and deletion flags the caller reads back. drawExpr picks the face each frame
 * unless setEmotion was called since the last draw, and it also refreshes the cached angle.
 * updateAttached pulls attached boxes toward this box through createExternalSpringOnBox.
 * mergeSquare finds a 2x2 block of same-sized neighbours, while setScale, shrinkToMiddle and
 * growCenter steer the body toward the point (0, -7.6).
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using JelloPhysics;

namespace GelCastle
{
    class Box
    {
	/// <summary>
	/// Pairs an attached box with the center-to-center distance measured when it was attached;
	/// updateAttached later passes that distance to createExternalSpringOnBox as its springD
	/// argument.
	/// </summary>
	private struct attachedBox
	{
	    public Box box;
	    public float initialDist;

	    public attachedBox(Box inBox, float inInitialDist)
	    {
		box = inBox;
		initialDist = inInitialDist;
	    }

	    public bool contains (Box b)
	    {
		return box == b;
	    }
	}

	World w;
	ClosedShape shape;
	FallingBody body;
	List<PointMass> mPointMasses;

	VertexDeclaration vertDecl;
	VertexPositionColor[] mVerts;
	short[] mIndices;
	/// <summary>
	/// Slots 0, 1 and 2 hold the content, tickle and scared sprites; whichEye and whichMouth index
	/// into these arrays.
	/// </summary>
	Texture2D[] eyeSprites = new Texture2D[3];
	Texture2D[] mouthSprites = new Texture2D[3];
	int whichEye;
	int whichMouth;
	/// <summary>
	/// Set by setEmotion and cleared at the end of every drawExpr, so a manually chosen emotion
	/// lasts for one draw only.
	/// </summary>
	bool emotionSet = false;
	bool toBeDeleted = false;
	bool selected = false;
	bool beingDragged = false;
	bool hasBeenDragged = false;
	float angle;
	bool beingScaled = false;
	Vector2 scaleInitPos;

	List<attachedBox> attached = new List<attachedBox>();
	/// <summary>
	/// mMass is the mass per point. scale multiplies the -1..1 shape, so the square is 2*scale
	/// wide, which is why mergeSquare expects neighbours 2*scale apart.
	/// </summary>
	float mMass, mEdgeK, mEdgeDamp, scale;
	Color mColor;

	GelCastle.Sound.FXInstance soundInstance;
	GameTime gt;

	/// <summary>
	/// Game time in milliseconds of the last laugh; setDragged uses it to allow at most one laugh
	/// per 1500 ms.
	/// </summary>
	double laughDelayCount;

	public Box (World w,
		float massPerPoint,
		float maxMass,
		float edgeSpringK,
		float edgeSpringDamp,
		Vector2 pos,
		float angle,
		float scale,
		Texture2D contentEye,
		Texture2D tickleEye,
		Texture2D scaredEye,
		Texture2D contentMouth,
		Texture2D tickleMouth,
		Texture2D scaredMouth,
		GelCastle.Sound.FXInstance soundInstance,
		GameTime gt)
	{
	    eyeSprites[0] = contentEye;
	    eyeSprites[1] = tickleEye;
	    eyeSprites[2] = scaredEye;
	    mouthSprites[0] = contentMouth;
	    mouthSprites[1] = tickleMouth;
	    mouthSprites[2] = scaredMouth;
	    this.w = w;
	    mMass = massPerPoint;
	    mEdgeK = edgeSpringK;
	    mEdgeDamp = edgeSpringDamp;
	    this.scale = scale;

	    // The corners are added in the order (-1,-1), (-1,1), (1,1), (1,-1), and point masses 0..3
	    // follow that order. The diagonal springs, the index buffer, the angle math and
	    // stillOriented all depend on it.
	    shape = new ClosedShape();
	    shape.begin();
	    shape.addVertex(new Vector2(-1, -1));
	    shape.addVertex(new Vector2(-1, 1));
	    shape.addVertex(new Vector2(1, 1));
	    shape.addVertex(new Vector2(1, -1));
	    shape.finish();

	    body = new FallingBody(
		w,
		shape,
		massPerPoint,
		edgeSpringK,
		edgeSpringDamp,
		pos,
		angle,
		Vector2.One * scale);

	    // The diagonal springs 0-2 and 1-3 brace the square so that it keeps its shape under load.
	    body.addInternalSpring(0, 2, 800.0f, 30.0f);
	    body.addInternalSpring(1, 3, 800.0f, 30.0f);

	    mPointMasses = new List<PointMass>(4);
	    mPointMasses.Add(body.getPointMass(0));
	    mPointMasses.Add(body.getPointMass(1));
	    mPointMasses.Add(body.getPointMass(2));
	    mPointMasses.Add(body.getPointMass(3));

	    // The triangles (0,1,3) and (1,2,3) share the 1-3 diagonal and together cover the quad.
	    mIndices = new short[] { 0, 1, 3, 1, 2, 3 };
	    mVerts = new VertexPositionColor[mPointMasses.Count];

	    float maxHue = 240.0f;

	    // Hue falls linearly with mass: massPerPoint 0 gives hue 240, massPerPoint equal to
	    // maxMass gives 0, and half of maxMass gives 120. Saturation and luminosity are passed as
	    // maxHue and half of it.
	    HSLColor c = new HSLColor(((1.0f - massPerPoint / maxMass) * maxHue), maxHue, 0.5f * maxHue);
	    mColor = new Color(c.getR(), c.getG(), c.getB());

	    for (int i = 0; i < 4; ++i)
	    {
		mVerts[i].Color = mColor;
	    }

	    this.soundInstance = soundInstance;
	    this.gt = gt;
	    // Starts the laugh cooldown at construction, so no laugh plays within 1500 ms of a box
	    // being created.
	    laughDelayCount = this.gt.TotalGameTime.TotalMilliseconds;
	}

	public float getMass ()
	{
	    return mMass;
	}

	public Color getColor ()
	{
	    return mColor;
	}

	public float getEdgeK ()
	{
	    return mEdgeK;
	}

	public float getEdgeDamp ()
	{
	    return mEdgeDamp;
	}

	public float getSize ()
	{
	    return scale;
	}

	public ClosedShape getShape ()
	{
	    return shape;
	}

	public float getAngle ()
	{
	    return angle;
	}

	public List<Box> getBoxesFromAttached ()
	{
	    List<Box> boxes = new List<Box>(attached.Count);
	    foreach (attachedBox i in attached)
	    {
		boxes.Add(i.box);
	    }

	    return boxes;
	}

	public bool beenDragged ()
	{
	    return hasBeenDragged;
	}

	/// <summary>
	/// Only the vertex colors change; mColor, and therefore getColor, keep the construction color.
	/// </summary>
	public void setColor (Color newColor)
	{
	    for (int i = 0; i < 4; ++i)
	    {
		mVerts[i].Color = newColor;
	    }
	}

	public void markForDeletion ()
	{
	    toBeDeleted = true;
	}

	public bool toDelete ()
	{
	    return toBeDeleted;
	}

	public FallingBody getBody ()
	{
	    return body;
	}

	public void drawExpr(SpriteBatch sBatch, float zoom)
	{

	    // Automatic choice: tickled while dragged or selected, scared when the squared speed
	    // exceeds 5 (a speed above about 2.24), content otherwise.
	    if (!emotionSet)
	    {
		if (beingDragged || selected)
		{
		    setEmotion(1);
		}
		else if (Vector2.DistanceSquared(Vector2.Zero, body.DerivedVelocity) > 5)
		{
		    setEmotion(2);
		}
		else
		{
		    setEmotion(0);
		}
	    }

	    emotionSet = false;

	    Vector2 center = Vector2.Zero;
	    for (int i = 0; i < 4; ++i)
	    {
		center += mPointMasses[i].Position;
	    }
	    center /= 4;

    	// Maps world coordinates to screen pixels around (400, 300), spanning ±15 by ±11 world
    	// units at zoom 1, with Y flipped. For example, world (7.5, 5.5) at zoom 1 becomes (600,
    	// 150).
    	center = new Vector2(center.X / 15.0f * 400 / zoom + 400, 300 - center.Y / 11.0f * 300 / zoom);


	    // Angle of the vector from the midpoint of edge 0-3 to the midpoint of edge 1-2, with X
	    // passed to Atan2 first. For the undeformed square that vector is (0, 2), so the angle is
	    // 0. The value is kept for getAngle.
	    angle = (float)Math.Atan2(((mPointMasses[1].Position.X + mPointMasses[2].Position.X) / 2
				      - (mPointMasses[0].Position.X + mPointMasses[3].Position.X) / 2),
			 ((mPointMasses[1].Position.Y + mPointMasses[2].Position.Y) / 2
			  - (mPointMasses[0].Position.Y + mPointMasses[3].Position.Y) / 2));

	    // Offsets the face by scale/zoom pixels in the direction angle minus 90 degrees; the eye
	    // and mouth sprites share this position, rotation and size.
	    Vector2 eyePos = center + new Vector2((float)Math.Cos(angle - Math.PI / 2),
						  (float)Math.Sin(angle - Math.PI / 2)) * scale / zoom;

	    sBatch.Draw(eyeSprites[whichEye],
			eyePos, 
			null,
			Color.White, 
			angle,
			new Vector2(eyeSprites[whichEye].Width / 2, eyeSprites[whichEye].Height / 2),
			0.2f * scale / zoom,
			SpriteEffects.None, 
			0);

	    sBatch.Draw(mouthSprites[whichMouth],
			eyePos,
			null,
			Color.White,
			angle,
			new Vector2(mouthSprites[whichMouth].Width / 2, mouthSprites[whichMouth].Height / 2),
			0.2f * scale / zoom,
			SpriteEffects.None,
			0);

	}

	public void drawBody (GraphicsDevice device, Effect effect)
	{

	    if (vertDecl == null)
	    {
		vertDecl = VertexPositionColor.VertexDeclaration;
	    }

	    // Copies the current point-mass positions into the vertex array on every draw, so the mesh
	    // follows the simulated shape.
	    for (int i = 0; i < mPointMasses.Count; ++i)
	    {
		mVerts[i].Position = VectorTools.vec3FromVec2(mPointMasses[i].Position);
	    }

	    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
	    {
		pass.Apply();

		device.DrawUserIndexedPrimitives<VertexPositionColor>(
		    PrimitiveType.TriangleList,
		    mVerts,
		    0,  // index data offset
		    4,  // number of vertices
		    mIndices, // data
		    0,  // offset of indices
		    2); // number of primitives

	    }
	}

	/// <summary>
	/// One index drives both the eye and the mouth, so it must be 0, 1 or 2. It overrides the
	/// automatic choice for the next drawExpr only.
	/// </summary>
	public void setEmotion (int emotion)
	{
	    emotionSet = true;
	    whichEye = emotion;
	    whichMouth = emotion;
	}

	public void setDragged (bool state, bool playSound)
	{
	    // Stays true from the first call on, even when state is false.
	    hasBeenDragged = true;
	    beingDragged = state;

	    // The timestamp advances only when the laugh is actually requested here. Calls made from
	    // updateAttached pass false and never touch the cooldown.
	    if (playSound && gt.TotalGameTime.TotalMilliseconds - laughDelayCount > 1500)
	    {
		soundInstance.Play("laugh");
		laughDelayCount = gt.TotalGameTime.TotalMilliseconds;
	    }
	}

	public void setSelected (bool selected)
	{
	    this.selected = selected;
	}

	public Vector2 getCenter ()
	{
	    Vector2 center = Vector2.Zero;
	    for (int i = 0; i < mPointMasses.Count; ++i)
	    {
		center += mPointMasses[i].Position;
	    }
	    // The mean of the point-mass positions in world units, unlike the screen-space center
	    // computed in drawExpr.
	    return center / mPointMasses.Count;
	}

	public bool addAttached (Box toAttach)
	{
	    // Stores the current distance between centers; for example, centers at (0,0) and (3,4)
	    // store 5. Attaching the same box twice adds two entries.
	    attached.Add(new attachedBox(toAttach, (getCenter() - toAttach.getCenter()).Length()));
	    return true;
	}

	public bool removeAttached (Box toRemove)
	{
	    // Removes only the first matching entry, and returning right after Remove means the loop
	    // never continues over the changed list.
	    foreach (attachedBox i in attached)
	    {
		if (i.contains(toRemove))
		{
		    attached.Remove(i);
		    return true;
		}
	    }
	    return false;
	}

	public void clearAttached()
	{
	    attached.Clear();
	}

	/// <summary>
	/// Meant to be called every step. Each attached box is pulled toward this box's center and
	/// velocity, with a force capped at 400 times the mass of this body's point 0, and is flagged
	/// as dragged without sound.
	/// </summary>
	public void updateAttached ()
	{
	    Vector2 attachPoint = getCenter();
	    Vector2 attachVel = body.DerivedVelocity;
	    foreach(attachedBox i in attached)
	    {
		i.box.createExternalSpringOnBox(attachPoint, attachVel, 400 * body.getPointMass(0).Mass, i.initialDist);
		i.box.setDragged(true, false);
	    }
	}

	// creates an external spring force for the box
	public void createExternalSpringOnBox (Vector2 attachPoint, Vector2 velocity, float maxSpringK, float springD)
	{
	    Vector2 pos = getCenter();

	    // Builds a temporary PointMass at the box center with point 0's mass. Its velocity comes
	    // from the PointMass constructor, not from the body, and damping is added separately
	    // below.
	    PointMass p = new PointMass(body.getPointMass(0).Mass, pos);
	    Vector2 springForce = VectorTools.calculateSpringForce(
		p.Position,
		p.Velocity,
		attachPoint,
		velocity,
		springD,
		maxSpringK, 0.1f
		);

	    // Caps the magnitude while keeping the direction; with a cap of 40, a force of length 100
	    // becomes length 40.
	    if (springForce.Length() > maxSpringK)
	    {
		springForce.Normalize();
		springForce *= maxSpringK;
	    }
	    // A drag force proportional to velocity opposes motion; the sum replaces the body's drag
	    // force through setDragForce.
	    Vector2 dragForce = -9 * body.DerivedVelocity;

	    body.setDragForce(springForce + dragForce);
	}

	public bool stillOriented ()
	{
	    // Takes the Z of the cross product of edges 0→1 and 0→2. For the undeformed square,
	    // d=(0,2) and e=(2,2), so Z = 0*2 - 2*2 = -4 and the result is true. A mirrored body gives
	    // a positive Z and false.
	    Vector2 d = body.getPointMass(1).Position - body.getPointMass(0).Position;
	    Vector2 e = body.getPointMass(2).Position - body.getPointMass(0).Position;

	    return (0 >= Vector3.Cross(new Vector3(d.X, d.Y, 0), new Vector3(e.X, e.Y, 0)).Z);

	}

	public void setScale (float newscale)
	{
	    scale = newscale;
	    Vector2 point = body.DerivedPosition;
	    float bodyAngle = body.DerivedAngle;
	    // The old body leaves the world before the new one is built at its position and angle. The
	    // diagonal springs must be re-added and mPointMasses refilled, because the old point
	    // masses belong to the removed body.
	    w.removeBody(body);
	    body = new FallingBody(w, shape, mMass, mEdgeK, mEdgeDamp, point, bodyAngle, Vector2.One * scale);
	    body.addInternalSpring(0, 2, 800.0f, 30.0f);
	    body.addInternalSpring(1, 3, 800.0f, 30.0f);
	    // The pull toward (0, -7.6) grows with distance; a body at (0, 2.4) gets (0, -500).
	    Vector2 toSink = (new Vector2(0, -7.6f) - point) * 50.0f;

	    body.addGlobalForce(ref point, ref toSink);

	    mPointMasses.Clear();
	    mPointMasses.Add(body.getPointMass(0));
	    mPointMasses.Add(body.getPointMass(1));
	    mPointMasses.Add(body.getPointMass(2));
	    mPointMasses.Add(body.getPointMass(3));

	    // Reads back the current vertex color and rewrites it with saturation lowered by 1 and
	    // luminosity times 1.0035, so each rescale shifts the tint. mColor is not updated.
	    HSLColor current = new HSLColor(mVerts[0].Color.R, mVerts[0].Color.G, mVerts[0].Color.B);
	    HSLColor toSet = new HSLColor(current.Hue, current.Saturation - 1, current.Luminosity * 1.0035);

	    for (int i = 0; i < 4; ++i)
	    {
		mVerts[i].Color = new Color(toSet.getR(), toSet.getG(), toSet.getB());
	    }

	}

	/// <summary>
	/// Returns true with toMerge filled when three boxes from toCheck complete a 2x2 block with
	/// this box. Otherwise it returns false and toMerge holds four nulls.
	/// </summary>
	public bool mergeSquare (out Box[] toMerge, List<Box> toCheck)
	{
	    toMerge = new Box[4];
	    // Cells form a 3x3 grid with this box at 4. Cells 0-2 sit 2*scale higher in Y and cells
	    // 6-8 sit 2*scale lower, and each row runs from lower to higher X. A match must fall
	    // within eps of that offset on both axes.
	    bool[] marked = { false, false, false, false, true, false, false, false, false };
	    Box[] boxes = { null, null, null, null, this, null, null, null, null };
	    float eps = 0.40f;
	    Vector2 newCenter = getCenter();
	    int count = 0;

	    for (int i = 0; i < 4; ++i)
	    {
		toMerge[i] = null;
	    }

	    foreach (Box i in toCheck)
	    {
		if (count == 3)
		{
		    break;
		}
		Vector2 comparedCenter = i.getCenter();

		// Boxes whose size differs from this one by more than eps can never join the block.
		if (Math.Abs(i.getSize() - scale) > eps)
		{
		    continue;
		}

		// A box that fits several cells is recorded only in the first matching branch. A later box
		// matching the same cell replaces the earlier one.
		if (toMerge[0] == null && 
		    Math.Abs(newCenter.Y - comparedCenter.Y) < eps &&
		    comparedCenter.X - newCenter.X < scale * 2 + eps && comparedCenter.X - newCenter.X > scale * 2 - eps)
		{
		    marked[5] = true;
		    boxes[5] = i;
		}
		else if (toMerge[1] == null &&
		    newCenter.Y - comparedCenter.Y < scale * 2 + eps && newCenter.Y - comparedCenter.Y > scale * 2 - eps &&
		    comparedCenter.X - newCenter.X < scale * 2 + eps && comparedCenter.X - newCenter.X > scale * 2 - eps)
		{
		    marked[8] = true;
		    boxes[8] = i;
		}
		else if (toMerge[2] == null &&
		    Math.Abs(comparedCenter.X - newCenter.X) < eps &&
		    newCenter.Y - comparedCenter.Y < scale * 2 + eps && newCenter.Y - comparedCenter.Y > scale * 2 - eps)
		{
		    marked[7] = true;
		    boxes[7] = i;
		}
		else if (toMerge[1] == null &&
		    newCenter.Y - comparedCenter.Y < scale * 2 + eps && newCenter.Y - comparedCenter.Y > scale * 2 - eps &&
		    newCenter.X - comparedCenter.X < scale * 2 + eps && newCenter.X - comparedCenter.X > scale * 2 - eps)
		{
		    marked[6] = true;
		    boxes[6] = i;
		}
		else if (toMerge[0] == null &&
		    Math.Abs(newCenter.Y - comparedCenter.Y) < eps &&
		    newCenter.X - comparedCenter.X < scale * 2 + eps && newCenter.X - comparedCenter.X > scale * 2 - eps)
		{
		    marked[3] = true;
		    boxes[3] = i;
		}
		else if (toMerge[1] == null &&
		    comparedCenter.Y - newCenter.Y < scale * 2 + eps && comparedCenter.Y - newCenter.Y > scale * 2 - eps &&
		   newCenter.X - comparedCenter.X < scale * 2 + eps && newCenter.X - comparedCenter.X > scale * 2 - eps)
		{
		    marked[0] = true;
		    boxes[0] = i;
		}
		else if (toMerge[2] == null &&
		    Math.Abs(comparedCenter.X - newCenter.X) < eps &&
		    comparedCenter.Y - newCenter.Y < scale * 2 + eps && comparedCenter.Y - newCenter.Y > scale * 2 - eps)
		{
		    marked[1] = true;
		    boxes[1] = i;
		}
		else if (toMerge[1] == null &&
		    comparedCenter.Y - newCenter.Y < scale * 2 + eps && comparedCenter.Y - newCenter.Y > scale * 2 - eps &&
		   comparedCenter.X - newCenter.X < scale * 2 + eps && comparedCenter.X - newCenter.X > scale * 2 - eps)
		{
		    marked[2] = true;
		    boxes[2] = i;
		}
		continue;
	    }

	    // Tries the four 2x2 blocks that contain cell 4 in a fixed order; the first complete one
	    // wins, and toMerge lists its cells in grid order.
	    if (marked[3] && marked[4] && marked[6] && marked[7])
	    {
		toMerge[0] = boxes[3];
		toMerge[1] = boxes[4];
		toMerge[2] = boxes[6];
		toMerge[3] = boxes[7];
		return true;

	    }

	    if (marked[4] && marked[5] && marked[7] && marked[8])
	    {
		toMerge[0] = boxes[4];
		toMerge[1] = boxes[5];
		toMerge[2] = boxes[7];
		toMerge[3] = boxes[8];
		return true;

	    }

	    if (marked[0] && marked[1] && marked[3] && marked[4])
	    {
		toMerge[0] = boxes[0];
		toMerge[1] = boxes[1];
		toMerge[2] = boxes[3];
		toMerge[3] = boxes[4];
		return true;

	    }

	    if (marked[1] && marked[2] && marked[4] && marked[5])
	    {
		toMerge[0] = boxes[1];
		toMerge[1] = boxes[2];
		toMerge[2] = boxes[4];
		toMerge[3] = boxes[5];
		return true;
	    }
	    return false;
	}
	
	/// <summary>
	/// The first call latches the starting center, and later calls keep it because nothing in this
	/// class clears beingScaled. Each call moves the body by 1/factor of the path from that start
	/// to (0, -7.6) and multiplies scale by (1 - 1/factor); for example, factor 10 shrinks it by
	/// 10% per call.
	/// </summary>
	public void shrinkToMiddle (float factor)
	{
	    if (!beingScaled)
	    {
		beingScaled = true;
		scaleInitPos = getCenter();
	    }

	    Vector2 toDest = (new Vector2(0, -7.6f) - scaleInitPos) / factor;
	    scale *= (1.0f - 1.0f / factor);
	    body.setPositionAngle(getCenter() + toDest, body.DerivedAngle, new Vector2(scale, scale));

	}

	/// <summary>
	/// The gain shrinks as scale grows: growth 4 adds 0.5 at scale 1 but only 0.1 at scale 3.
	/// Placing the center at -7.6 + scale keeps the bottom edge at -7.6.
	/// </summary>
	public void growCenter (float growth)
	{
	    float growthPerPoint = growth / 4;

	    scale += growthPerPoint / (1.0f + scale*scale);
	    body.setPositionAngle(new Vector2(0, -7.6f + scale), body.DerivedAngle, new Vector2(scale, scale));
	}
    }
}
